/*
 * Shows the app's settings page and tries to connect before opening the web browser page. The page
 * displays the licence number, server URL and user name from Konf, opens the Server and User setup
 * pages, and checks or requests the camera, photo and storage permissions. Construction loads the
 * configuration and then makes a silent start attempt; the Start button runs the same attempt with
 * messages. A start tests the main URL first and then the fallbacks R1 to R4, storing the one that
 * worked in Conn.Rel. It then checks the user, applies the screen-lock setting and opens
 * Webbrowser modally, with setRunn locking the buttons while this runs.
 */
using System;
using Xamarin.Forms;

namespace SelroRo {
	public class Start : ContentPage {

		ActivityIndicator activityIndicator = new ActivityIndicator { Color = Color.Silver, IsRunning = false };
		Button BTStart = new Button { Text = "Starten", BorderWidth = 2, BorderColor = Color.Silver, FontAttributes = FontAttributes.Bold };
		Button BTServer = new Button { Text = "Einrichten", BorderWidth = 2, BorderColor = Color.Silver };
		Button BTUser = new Button { Text = "Einrichten", BorderWidth = 2, BorderColor = Color.Silver };
		Button BTPerm = new Button { Text = "Berechtigungen", BorderWidth = 2, BorderColor = Color.Silver };
		/// <summary>
		/// Hidden test button; when clicked it pushes ScanKzX modally and shows any exception
		/// message in an alert.
		/// </summary>
		Button BTTest = new Button { Text = "Test", BorderWidth = 2, BorderColor = Color.Silver, IsVisible = false };

		Label LBEinst = new Label { Text = "" },
			   LBFehl = new Label { Text = "" },
			   LBServer = new Label { Text = "" },
			   LBLiznr = new Label { Text = "" },
			   LBUser = new Label { Text = "" },
			   LBStart = new Label { Text = "" };

		/// <summary>
		/// Resolved through DependencyService in the constructor; if resolving or reading isAndroid
		/// throws, the empty catch leaves isAndroid false.
		/// </summary>
		Common.IDeviceOS deviceOS;

		bool isAndroid = false;
		/// <summary>
		/// Stays 1 when not on Android; the later version checks are always combined with
		/// !isAndroid, so this default does not affect other platforms.
		/// </summary>
		int AndroidVersion = 1;
		/// <summary>
		/// True until the first explicit permission request finishes; later requests on Android
		/// first ask ShouldShowRationale whether the system will still show a prompt.
		/// </summary>
		bool firstPerm = true;

		public Start () {

			try {
				Icon = new FileImageSource { File = "todo.png" };
			} catch (Exception) { }
			BTPerm.Clicked += BTPerm_Clicked;
			BTStart.Clicked += BTStart_Clicked;
			BTServer.Clicked += BTServer_ClickedAsync;
			BTUser.Clicked += BTUser_ClickedAsync;
			BTTest.Clicked += BTTest_ClickedAsync;

			LBStart.IsVisible = false;
			Title = "Einstellungen";
			try {
				deviceOS = DependencyService.Get<Common.IDeviceOS>();
				if (deviceOS.isAndroid) {
					isAndroid = true;
				}
				if (isAndroid) {
					AndroidVersion = Xamarin.Essentials.DeviceInfo.Version.Major;
				}
			} catch { }

			var gd = new Grid {
				RowDefinitions = {
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto }
				},
				ColumnDefinitions = {
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition { Width = GridLength.Star }
				}
			};
			// The grid has two equal columns: the licence number on row 0, captions on row 1,
			// current values on row 2 and setup buttons on row 3.
			gd.Children.Add(new Label { Text = "Zugang:", FontAttributes = FontAttributes.Bold }, 0, 0);
			gd.Children.Add(LBLiznr, 1, 0);
			gd.Children.Add(new Label { Text = "Zugang:", FontAttributes = FontAttributes.Bold }, 0, 0);
			gd.Children.Add(new Label { Text = "Server:", FontAttributes = FontAttributes.Italic }, 0, 1);
			gd.Children.Add(new Label { Text = "Benutzer:", FontAttributes = FontAttributes.Italic }, 1, 1);
			gd.Children.Add(LBServer, 0, 2);
			gd.Children.Add(LBUser, 1, 2);
			gd.Children.Add(BTServer, 0, 3);
			gd.Children.Add(BTUser, 1, 3);

			try {
				// A licence number is shown only when it is 1 or more; setzWerte repeats this
				// after the configuration has loaded.
				if (!(Konf.Liznr < 1)) {
					LBLiznr.Text = "Liznr " + Konf.Liznr.ToString();
				}
			} catch { }

			Content = new StackLayout { Padding = new Thickness(20), Spacing = 10,
				VerticalOptions = new LayoutOptions (LayoutAlignment.Start, false),
				Children = {
					new Label {Text = "Anwendung starten:"},
					LBStart,
					LBFehl,
					BTStart,
					BTPerm,
					new Frame { OutlineColor = Color.Silver, HorizontalOptions = LayoutOptions.Start, Content =  gd },
					activityIndicator
				}
			};
			// start returns at its first await, so checkPerm runs while the configuration may
			// still be loading.
			try {
				start();
			}
			catch { }

			// With false, checkPerm only reads the permission status and marks or hides BTPerm; it
			// never prompts the user.
			checkPerm(false);
		}



		/// <summary>
		/// Disables the four main buttons while a connection attempt runs, so a second start cannot
		/// begin at the same time; BTTest is not affected.
		/// </summary>
		void setRunn(bool run) {
			if (run) {
				activityIndicator.IsRunning = true;
				BTServer.IsEnabled = false;
				BTUser.IsEnabled = false;
				BTStart.IsEnabled = false;
				BTPerm.IsEnabled = false;
			} else {
				activityIndicator.IsRunning = false;
				BTServer.IsEnabled = true;
				BTUser.IsEnabled = true;
				BTStart.IsEnabled = true;
				BTPerm.IsEnabled = true;
			}
		}

		/// <summary>
		/// Copies Konf values into the labels. A user name is shown from after its first
		/// underscore, so "12_anna" appears as "anna"; a name without an underscore is shown
		/// unchanged.
		/// </summary>
		void setzWerte () {
			try {
				LBLiznr.Text = "";
				if (!(Konf.Liznr < 1)) {
					LBLiznr.Text = "Liznr " + Konf.Liznr.ToString();
				}
			} catch { }
			try {
				if (string.IsNullOrWhiteSpace(Konf.URL)) {
					LBServer.Text = "Nicht eingerichtet!";
				} else {
					LBServer.Text = Konf.URL;
				}
				if (string.IsNullOrWhiteSpace(Konf.UserName)) {
					LBUser.Text = "Nicht eingerichtet!";
				} else {
					string s = Konf.UserName;
					if (s.IndexOf("_") > -1) {
						s = s.Substring(s.IndexOf("_") + 1);
					}
					LBUser.Text = s;
				}
			} catch { }
		}

		async void BTUser_ClickedAsync(object sender, EventArgs e) {
			await Navigation.PushAsync(new Pages.User());
		}

		async void BTTest_ClickedAsync(object sender, EventArgs e) {
			try {
				await Navigation.PushModalAsync(new Pages.ScanKzX());
			} catch (Exception x) {
				await this.DisplayAlert(x.Message, "345", "123");
			}
		}

		async void BTServer_ClickedAsync(object sender, EventArgs e) {
			Pages.Server server = new Pages.Server();
			await Navigation.PushAsync(server);
		}

		async void BTPerm_Clicked(object sender, EventArgs e) {
			checkPerm(true);
		}

		/// <summary>
		/// When anford is true, each of the four permissions that is not granted is requested. On
		/// the first round it is always requested. In later rounds on Android it is requested again
		/// only if ShouldShowRationale is true; otherwise reqPerm is set so the user is sent to the
		/// system settings.
		/// </summary>
		async void checkPerm(bool anford) {
			bool reqPerm = false;
			try {
				bool first = true;
				bool rechtFehlt = false;
				if (anford) {
					var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Camera>();
					if (status != Xamarin.Essentials.PermissionStatus.Granted) {
						first = true;
						if (isAndroid && !firstPerm)
							first = Xamarin.Essentials.Permissions.ShouldShowRationale<Xamarin.Essentials.Permissions.Camera>();
						if (first)
							await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();
						else
							reqPerm = true;
					}

					status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Photos>();
					if (status != Xamarin.Essentials.PermissionStatus.Granted) {
						first = true;
						if (isAndroid && !firstPerm)
							first = Xamarin.Essentials.Permissions.ShouldShowRationale<Xamarin.Essentials.Permissions.Photos>();
						if (first)
							await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Photos>();
						else
							reqPerm = true;
					}

					status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageWrite>();
					if (status != Xamarin.Essentials.PermissionStatus.Granted) {
						first = true;
						if (isAndroid && !firstPerm)
							first = Xamarin.Essentials.Permissions.ShouldShowRationale<Xamarin.Essentials.Permissions.StorageWrite>();
						if (first)
							await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.StorageWrite>();
						else
							if (!isAndroid || AndroidVersion < 12)
								reqPerm = true;
					}

					status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageRead>();
					if (status != Xamarin.Essentials.PermissionStatus.Granted) {
						first = true;
						if (isAndroid && !firstPerm)
							first = Xamarin.Essentials.Permissions.ShouldShowRationale<Xamarin.Essentials.Permissions.StorageRead>();
						if (first)
							await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.StorageRead>();
						else
							if (!isAndroid || AndroidVersion < 12)
							reqPerm = true;
					}
					firstPerm = false;
				}

				// The final check always covers Camera and Photos, and covers the storage
				// permissions only off Android or below Android 13. For example, on Android 13
				// with Camera and Photos granted but storage denied, rechtFehlt stays false and
				// BTPerm is hidden.
				var result = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Camera>();
				if (result != Xamarin.Essentials.PermissionStatus.Granted)
					rechtFehlt = true;

				result = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Photos>();
				if (result != Xamarin.Essentials.PermissionStatus.Granted)
					rechtFehlt = true;

				if (!isAndroid || AndroidVersion < 13) {
					result = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageWrite>();
					if (result != Xamarin.Essentials.PermissionStatus.Granted)
						rechtFehlt = true;

					result = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageRead>();
					if (result != Xamarin.Essentials.PermissionStatus.Granted)
						rechtFehlt = true;
				}

				if (rechtFehlt)
					BTPerm.BackgroundColor = Color.Orange;
				else
					BTPerm.IsVisible = false;
			} catch (Exception x){
				await this.DisplayAlert("Fehler-Berechtigungen", x.Message, "OK");
			}

			// Runs after the try/catch, so the settings hint also appears when an error alert was
			// shown first.
			if (reqPerm) 
				await this.DisplayAlert("Berechtigungen", "Einige Rechte wurden abgelehnt, diese müssen nun in den Systemeinstellungen gesetzt werden", "OK");
			
		}



		/// <summary>
		/// Waits for the configuration before filling the labels and making a silent start attempt
		/// with msgZ false.
		/// </summary>
		async void start () {
			await Konf.holKonfig();
			setzWerte();
			startWebPage(false);
		}

		/// <summary>
		/// Refreshes the labels each time the page appears, including after returning from the
		/// Server or User pages.
		/// </summary>
		protected override void OnAppearing () {
			base.OnAppearing();
			setzWerte();
		}

		void BTStart_Clicked (object sender, EventArgs e) {
			startWebPage(true);
		}

		/// <summary>
		/// msgZ controls only the validation and connection messages; exception text in the catch
		/// is shown either way.
		/// </summary>
		async void startWebPage (bool msgZ) {
			LBStart.IsVisible = false;
			LBStart.Text = "";
			LBFehl.IsVisible = false;
			LBFehl.Text = "";
			bool result = true;
			try {

				// Server settings count as missing only when both the licence number and the URL
				// are absent; either one is enough to continue.
				if (Konf.Liznr < 1 && string.IsNullOrWhiteSpace(Konf.URL)) {
					result = false;
					if (msgZ) {
						LBStart.Text = "Server-Einstellungen fehlen!";
						LBStart.IsVisible = true;
					}
				}
				if (string.IsNullOrWhiteSpace(Konf.UserName) || string.IsNullOrWhiteSpace(Konf.Password)) {
					result = false;
					if (msgZ) {
						LBStart.Text = "Zugangsdaten wurden nicht eingegeben!";
						LBStart.IsVisible = true;
					}
				}

				if (result) {
					// Rel 0 marks the main URL; it is reset so a value left from an earlier
					// attempt does not remain.
					Conn.Rel = 0;
					setRunn(true);

					result = false;
					if (!string.IsNullOrWhiteSpace(Konf.URL))
						result = await Conn.testConn();

					if (!result) {
						// Fallback servers are tried only with a licence number and an underscore
						// in the user name. They are tried in order and the first success stops
						// the chain. For example, if R1 fails and R2 succeeds, Rel becomes 2 and
						// R3 and R4 are skipped.
						if (Konf.Liznr > 0 && Konf.UserName.Contains("_")) {
							result = await Conn.testConnR1();
							if (result)
								Conn.Rel = 1;
							if (!result) {
								result = await Conn.testConnR2();
								if (result)
									Conn.Rel = 2;
							}
							if (!result) {
								result = await Conn.testConnR3();
								if (result)
									Conn.Rel = 3;
							}
							if (!result) {
								result = await Conn.testConnR4();
								if (result)
									Conn.Rel = 4;
							}
						}
					}
					if (!result) {
						if (msgZ) {
							LBStart.Text = "Server-Verbindung konnte nicht aufgebaut werden!";
							LBStart.IsVisible = true;

							// The detailed error label is shown only when Conn.error is not empty.
							LBFehl.Text = Conn.error;
							if (Conn.error != "")
								LBFehl.IsVisible = true;
						}
						setRunn(false);
					} else {
						// User credentials are checked only after a server connection succeeded.
						result = await Conn.testUser();
						if (!result) {
							if (msgZ) {
								LBStart.Text = "Es wurden fehlerhafte Zugangsdaten eingegeben!";
								LBStart.IsVisible = true;
							}
							setRunn(false);
						} else {
							setRunn(false);
							try {
								// An lScreen value above 0 turns the screen setting on, any other
								// value turns it off; failures here do not stop the start.
								if (Konf.lScreen > 0) {
									DependencyService.Get<Common.IScreenLock>().setScreen(true);
								}
								else {
									DependencyService.Get<Common.IScreenLock>().setScreen(false);
								}
							} catch { }
							// Both branches push a new Webbrowser page modally.
							if (DependencyService.Get<Common.IDeviceOS>().isAndroid) {
								var view = new Webbrowser();
								await Navigation.PushModalAsync(view);
							} else {
								var view = new Webbrowser();
								await Navigation.PushModalAsync(view);
							}
						}
					}
				}
			} catch (Exception x) {
				// Any exception during the attempt is shown and the buttons are unlocked again.
				LBFehl.Text = x.Message;
				LBFehl.IsVisible = true;
				setRunn(false);
			}
		}
	}
}
