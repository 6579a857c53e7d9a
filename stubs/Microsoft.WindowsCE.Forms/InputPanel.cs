// Stand-in for InputPanel of the Compact Framework's Microsoft.WindowsCE.Forms assembly: the
// phone's soft input panel (on-screen keyboard). The desktop has a keyboard, so showing the
// panel only records that it is wanted.
using System.ComponentModel;

namespace Microsoft.WindowsCE.Forms
{
    public class InputPanel : Component
    {
        private bool enabled;

        public InputPanel(IContainer container)
        {
            container.Add(this);
        }

        /// <summary>
        /// Whether the input panel is shown.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }
    }
}
