/*
 * Holds one action's keyboard key and mouse button binding as Windows Forms enum values.
 */
using System.Windows.Forms;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations {
    public class ActionBindings {
        public Keys KeyBinding { get; set; }
        public MouseButtons MouseBinding { get; set; }
    }
}
