using System.Windows.Forms;

namespace RemotePC;

partial class ViewerWindowThread
{
    sealed partial class ViewerWindowContext
    {
        /// <summary>The window is the context's main form, so closing it ends the viewer window thread's loop.</summary>
        internal ViewerWindowContext(RemoteViewWindow form) : base(form)
        {
            this.form = form;
        }
    }
}
