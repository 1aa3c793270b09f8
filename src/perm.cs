/*
 * Checks and requests the camera, photo and storage runtime permissions through
 * Xamarin.Essentials, showing German-language notices when a request fails. The constructor
 * resolves a dialog service and an OS service, then records whether the device runs Android and
 * its major version. These two values decide whether storage read and write permissions are
 * involved. The public ask methods check a status, call a private request helper that sets a
 * per-permission flag, and read that flag afterwards to decide on a follow-up notice. The has
 * methods only check status and never prompt.
 */
using SelroRo.Common;
using System;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace SelroRo
{
  internal class perm
  {
    /// <summary>
    /// Stays false, and AndroidVersion stays 1, when the services cannot be resolved or the device
    /// is not Android, so every version comparison then takes the non-Android path.
    /// </summary>
    bool isAndroid = false;
    private readonly ICUSDialog cusDialog;
    private readonly IDeviceOS deviceOS;
    /// <summary>
    /// Major Android version, e.g. 12 on Android 12 or 13 on Android 13; the default 1 is always
    /// compared together with isAndroid.
    /// </summary>
    private int AndroidVersion = 1;
    //---------------------------

    private bool couldASKCam = false;
    //---------------------------

    private bool couldASKGal = false;
    //---------------------------

    private bool couldASKWri = false;
    //---------------------------

    private bool couldASKRea = false;
    //---------------------------

    public perm ()
    {
      // Any exception while resolving services or reading the version is swallowed, leaving the
      // fields at their defaults; cusDialog may then be null.
      try
      {
        cusDialog = DependencyService.Get<ICUSDialog>();
        deviceOS = DependencyService.Get<IDeviceOS>();

        if ( deviceOS.isAndroid )
        {
          isAndroid = true;
        }
        if ( isAndroid )
        {
          AndroidVersion = DeviceInfo.Version.Major;
        }
      }
      catch
      {
        /* Ignored */
      }

      // Resolved again outside the try, so deviceOS is assigned even when the block above threw
      // before reaching it.
      deviceOS = DependencyService.Get<IDeviceOS>();

    }//-------------------------------------------------------------

    private async Task<Boolean> showMessage ( string txt, string title )
    {
      // On Android the notice goes through the injected dialog and is not awaited, and nothing is
      // shown if that service is missing; elsewhere an alert with an OK button is awaited on the
      // current main page. The result is true in both cases.
      if ( isAndroid )
      {
        cusDialog?.showMessage(txt, title);
      }
      else
      {
        await Application.Current.MainPage.DisplayAlert(
          txt,
          title,
          "OK"
          );
      }

      return true;
    }//----------------------------------------------------

    private async Task<bool> requestCAMPermission ()
    {
      try
      {
        // 2022-04-28 keine Berechtigung -> Abbruch
        couldASKCam = false;
        // The flag is cleared first and set only after RequestAsync returns, whatever status it
        // yields; it stays false only when the call throws, which the callers then answer with a
        // settings notice.
        await Permissions.RequestAsync<Permissions.Camera>();
        couldASKCam = true;
      }
      catch ( Exception e )
      {
        // The helper still returns true after a failure, so callers learn of it only through the
        // flag.
        await showMessage("Fehler-Berechtigungen", e.Message);
      }
      return true;
    }//----------------------------------------

    private async Task<bool> requestGALPermission ()
    {
      try
      {
        // 2022-04-28 keine Berechtigung -> Abbruch
        couldASKGal = false;
        // Same flag pattern as the camera request: the flag is false afterwards only if this call
        // threw.
        await Permissions.RequestAsync<Permissions.Photos>();
        couldASKGal = true;
      }
      catch ( Exception e )
      {
        await showMessage("Fehler-Berechtigungen", e.Message);
      }
      return true;
    }//----------------------------------------

    private async Task<bool> requestREAPermission ()
    {
      try
      {
        // 2022-04-28 keine Berechtigung -> Abbruch
        couldASKRea = false;
        await Permissions.RequestAsync<Permissions.StorageRead>();
        couldASKRea = true;
      }
      catch ( Exception e )
      {
        await showMessage("Fehler-Berechtigungen", e.Message);
      }
      return true;
    }//----------------------------------------

    private async Task<bool> requestWRIPermission ()
    {
      try
      {
        // 2022-04-28 keine Berechtigung -> Abbruch
        couldASKWri = false;
        await Permissions.RequestAsync<Permissions.StorageWrite>();
        couldASKWri = true;
      }
      catch ( Exception e )
      {
        await showMessage("Fehler-Berechtigungen", e.Message);
      }
      return true;
    }//----------------------------------------
    public async Task<Boolean> askCAMPermissions ()
    {
      try
      {
        // The camera is requested only when not already granted; on Android a settings notice
        // follows only when the request threw.
        PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.Camera>();

        // 2022-04-28 keine Berechtigung -> nachfragen
        if ( status != PermissionStatus.Granted )
        {
          await requestCAMPermission();

          // 2022-04-28 Abgelehnt?
          if ( isAndroid && !couldASKCam )
            await showMessage("Die Kamera-Berechtigung wurde verweigert und muss nun in den Einstellungen erteilt werden!", "Kamera-Berechtigung");
        }

        // 2022-06-23 AndroidVersion 33 = {Version 1.3.0.0}
        if ( !( isAndroid && AndroidVersion >= 13 ) )
        {
          // Storage write is handled on every non-Android platform and on Android below 13; e.g.
          // Android 12 checks it, Android 13 skips it.
          status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

          // 2022-04-28 keine Berechtigung -> nachfragen
          if ( status != PermissionStatus.Granted )
          {
            await requestWRIPermission();

            // 2022-04-28 Abgelehnt?
            if ( isAndroid && !couldASKWri )
              await showMessage("Die Schreib-Berechtigung wurde verweigert und muss nun in den Einstellungen erteilt werden!", "Schreib-Berechtigung");
          }
        }


      }
      catch ( Exception e )
      {
        /* Ignored */
      }

      // Always true, even after a swallowed exception, so callers must use hasCamPermissions or
      // hasPermissions to learn the outcome.
      return true;
    }//------------------------------------------------

    public async Task<Boolean> askPermissions ()
    {
      try
      {

        await askCAMPermissions();
        // With mitWrite false, StorageWrite is not checked a second time; the camera step just
        // before covers it everywhere except Android 13 and later.
        await askGALPermissions(mitWrite: false);


      }
      catch ( Exception e )
      {
        /* Ignored */
      }
      return true;
    }//------------------------------------------------

    public async Task<Boolean> askGALPermissions ( bool mitWrite = true )
    {
      try
      {
        // https://github.com/xamarin/Essentials/issues/1162
        // {"Operation is not supported on API level 24."}
        // -> WRITE_EXTERNAL_STORAGE
        // -> READ_MEDIA_VIDEO
        // -> READ_MEDIA_IMAGES

        PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.Photos>();

        // 2022-04-28 keine Berechtigung -> nachfragen
        if ( status != PermissionStatus.Granted )
        {
          await requestGALPermission();

          // 2022-04-28 Abgelehnt? Gelöschte?
          if ( isAndroid && !couldASKGal )
            await showMessage("Die Foto-Berechtigung wurde verweigert und muss nun in den Einstellungen erteilt werden!", "Foto-Berechtigung");
        }

        // 2022-06-23 AndroidVersion 33 = {Version 1.3.0.0}
        if ( !( isAndroid && AndroidVersion >= 13 ) )
        {
          // Storage read uses the same version gate as the camera step's write check and is
          // skipped only on Android 13 and later.
          status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();

          // 2022-04-28 keine Berechtigung -> nachfragen
          if ( status != PermissionStatus.Granted )
          {
            await requestREAPermission();

            // 2022-04-28 Abgelehnt? Gelöschte?
            if ( isAndroid && !couldASKRea )
              await showMessage("Die Lese-Berechtigung wurde verweigert und muss nun in den Einstellungen erteilt werden!", "Lese-Berechtigung");
          }
        }




        // Unlike the read step, this one has no version gate, so with the default mitWrite true
        // StorageWrite is checked even on Android 13 and later.
        if ( mitWrite )
        {
          status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

          // 2022-04-28 keine Berechtigung -> nachfragen
          if ( status != PermissionStatus.Granted )
          {
            await requestWRIPermission();

            // 2022-04-28 Abgelehnt? Gelöschte?
            if ( isAndroid && !couldASKWri )
              await showMessage("Die Schreib-Berechtigung wurde verweigert und muss nun in den Einstellungen erteilt werden!", "Schreib-Berechtigung");
          }
        }


      }
      catch ( Exception e )
      {
        /* Ignored */
      }

      return true;
    }//------------------------------------------------

    public async Task<Boolean> hasCamPermissions ()
    {
      // Only reads status and never prompts. On Android below 13, storage write is required in
      // addition; on other platforms camera status alone decides, unlike askCAMPermissions, which
      // also covers write there.
      PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.Camera>();
      if ( status != PermissionStatus.Granted )
        return false;

      // 2022-06-23 AndroidVersion 33 = {Version 1.3.0.0}
      if ( isAndroid && AndroidVersion < 13 )
      {
        status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
        if ( status != PermissionStatus.Granted )
          return false;
      }

      return true;
    }//------------------------------------------------

    public async Task<Boolean> hasGalPermissions ()
    {
      PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.Photos>();
      if ( status != PermissionStatus.Granted )
        return false;

      // 2022-06-23 AndroidVersion 33 = {Version 1.3.0.0}
      if ( isAndroid && AndroidVersion < 13 )
      {
        // On Android below 13, both storage statuses must be granted besides Photos; the first one
        // missing ends the check with false.
        status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
        if ( status != PermissionStatus.Granted )
          return false;

        status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
        if ( status != PermissionStatus.Granted )
          return false;
      }

      return true;
    }//------------------------------------------------

    public async Task<Boolean> hasPermissions ()
    {
      try
      {
        // Without capture support the method reports true without checking any status; otherwise
        // the camera and then the gallery checks must both pass, and any exception yields false.
        if ( !Xamarin.Essentials.MediaPicker.IsCaptureSupported )
          return true;  // 2022-05-14 wenn es keine Kamera gibt, ist die Berechtigung nicht vorhanden noch erforderlich

        if ( !await hasCamPermissions() )
          return false;

        if ( !await hasGalPermissions() )
          return false;


      }
      catch ( Exception e )
      {
        /* Ignored */
        return false;
      }

      return true;
    }//------------------------------------------------
  }//------------------------------------
}
