using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRARO.Vridge.Transmission.Diagnostic
{
    /// <summary>
    /// The counters window: one label that Counters fills on each UpdateTick, raised once a second
    /// on the window's own thread.
    /// </summary>
    internal class CounterOutput : Form
    {
        public event EventHandler UpdateTick;

        public readonly Label LblCounters;

        private readonly Timer timer;

        public CounterOutput()
        {
            Text = "VRidge counters";
            ClientSize = new Size(360, 330);

            LblCounters = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericMonospace, 9f),
                Padding = new Padding(6)
            };
            Controls.Add(LblCounters);

            timer = new Timer { Interval = 1000 };
            timer.Tick += (sender, args) => UpdateTick?.Invoke(this, EventArgs.Empty);
            timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
