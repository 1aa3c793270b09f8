/*
 * Event arguments carrying a boolean answer and the id of the dialog that produced it.
 */
using System;

namespace SelroRo.Common
{
    public class DialogArgs : EventArgs
    {
        public bool ret;
        public int id;
    }
}
