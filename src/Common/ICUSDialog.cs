/*
 * Contract for showing messages or dialogs tagged with an id, and for raising answer when the user
 * responds.
 */
using System;

namespace SelroRo.Common
{
    public interface ICUSDialog
    {
        void showDialog(string txt, string title, int id);
        void showMessage(string txt, string title);

        event EventHandler answer;
    }
}
