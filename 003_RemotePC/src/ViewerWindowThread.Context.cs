using System.Windows.Forms;

namespace RemotePC;

partial class ViewerWindowThread
{
    sealed partial class CameraContext
    {
        /// <summary>The window is the context's main form, so closing it ends the camera thread's loop.</summary>
        internal CameraContext(RemoteViewWindow form) : base(form)
        {
            this.form = form;
        }
    }
}
