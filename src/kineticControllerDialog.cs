using System;
using System.Windows.Forms;

using SDRSharp.Radio;

namespace SDRSharp.kinetic {
    /// <summary>
    /// The plug-in's settings window: the receiver's address, the frequency correction, the
    /// sample width and a log of what the plug-in does. The plug-in keeps this one window for
    /// its whole life.
    /// </summary>
    public class kineticControllerDialog : Form
    {
        private readonly kineticIO _owner;

        private readonly TextBox hostIPAddrBox = new TextBox();
        private readonly NumericUpDown hostPortBox = new NumericUpDown { Maximum = 65535 };
        private readonly NumericUpDown freqCorrectionBox = new NumericUpDown { Name = "freqCorrection", Minimum = -1000, Maximum = 1000, DecimalPlaces = 1 };
        private readonly ComboBox sampleBitsBox = new ComboBox { Name = "sampleBits", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox debugBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        public kineticControllerDialog(kineticIO owner)
        {
            _owner = owner;
            Text = "Receiver Controller";
            Width = 420;
            Height = 360;

            hostIPAddrBox.Text = Utils.GetStringSetting("HostIPAddr", string.Empty);
            hostPortBox.Value = Utils.GetIntSetting("HostPort", 0);
            freqCorrectionBox.Value = (decimal)owner.FrequencyCorrection;
            sampleBitsBox.Items.AddRange(new object[] { 8, 12, 16 });
            sampleBitsBox.SelectedItem = SampleBits;

            // Editing the correction retunes at once; a new sample width is sent to the receiver
            // with the next tuning, which goes out straight away.
            freqCorrectionBox.ValueChanged += (sender, e) => _owner.FrequencyCorrection = (double)freqCorrectionBox.Value;
            sampleBitsBox.SelectedIndexChanged += (sender, e) =>
            {
                SampleBits = (int)sampleBitsBox.SelectedItem;
                _owner.SetTheFrequency();
            };

            var table = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill };
            AddRow(table, "Host IP address", hostIPAddrBox);
            AddRow(table, "Host port", hostPortBox);
            AddRow(table, "Frequency correction (ppm)", freqCorrectionBox);
            AddRow(table, "Sample bits", sampleBitsBox);
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.Controls.Add(debugBox, 0, 4);
            table.SetColumnSpan(debugBox, 2);
            Controls.Add(table);
        }

        private static void AddRow(TableLayoutPanel table, string label, Control box)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(box);
        }

        public string HostIPAddr
        {
            get { return hostIPAddrBox.Text; }
        }

        public int HostPort
        {
            get { return (int)hostPortBox.Value; }
        }

        public double FrequencyCorrection
        {
            get { return _owner.FrequencyCorrection; }
        }

        public int SampleBits { get; private set; } = 16;

        public void WriteDebug(string line)
        {
            debugBox.AppendText(line + Environment.NewLine);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            // The host may have set the correction since the window was last shown.
            if (Visible)
                freqCorrectionBox.Value = (decimal)_owner.FrequencyCorrection;
            base.OnVisibleChanged(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window only hides it, so the plug-in can show it again.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
