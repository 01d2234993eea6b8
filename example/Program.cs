/*
 * The start: links a SOLNOTECFronius to the gateway whose address is the first argument (for
 * example 127.0.0.1:8080), writes every report to standard output, one line each, and shows an
 * interlock list in its window. The driver's console goes to standard error. Closing the window
 * disposes the driver.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.Example
{
    /// <summary>
    /// Acts as the owner of the interlock list, which draws its buttons on panel in the coverType
    /// style.
    /// </summary>
    public class MainForm : Form, ICPLLCOwner
    {
        private readonly Panel           panel   = new Panel { Dock = DockStyle.Fill };
        private readonly SOLNOTECFronius fronius = new SOLNOTECFronius();

        public Panel     xpanel()  => panel;
        public FlatStyle coverType => FlatStyle.Flat;

        public MainForm(string address)
        {
            Text       = "SOLNOTEC Fronius " + address;
            // 500 by 30 fits the five list buttons side by side, each 100 pixels wide and 30 high.
            ClientSize = new Size(500, 30);
            Controls.Add(panel);

            // Five buttons captioned Mode 1 to Mode 5; the device ID Mode becomes the list's key.
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(this, new SOLNOTECListButtonsDevice { ID = "Mode" }, "Mode", 5);
            // The list's constructor has already put its buttons on the panel and hooked their
            // Click, so handlers added here run after the list's own and report the selection that
            // click made.
            foreach (Control button in panel.Controls) button.Click += (sender, e) => write("Current: " + list.Current);

            fronius.onAdd       = device => write("onAdd "    + describe(device));
            fronius.onUpdate    = device => write("onUpdate " + describe(device));
            fronius.onStatus    = device => write($"onStatus Name={device.Name} Model={device.Model} SerialNumber={device.SerialNumber} FirmwareVersion={device.FirmwareVersion} Mode={device.Mode}");
            fronius.onError     = text   => write("onError " + text);
            fronius.onInvalidIP = ()     => write("onInvalidIP " + address);
            fronius.onException = (where, ex) => write($"onException {where}: {ex.Message}");
            fronius.setConsole(text => Console.Error.WriteLine(text));

            // A null from checkAddress prints no answer; the tests expect null when nothing
            // answers and false when the gateway answers with an error.
            write("checkAddress: " + (fronius.checkAddress(address)?.ToString() ?? "no answer"));
            write("Link: " + fronius.Link(address));

            FormClosed += (sender, e) => fronius.Dispose();
        }

        /// <summary>
        /// Devices that are not sensors print caption, power and energy empty, because the
        /// null-conditional reads give null.
        /// </summary>
        private static string describe(SOLNOTECBaseDevice device)
        {
            FroniusSensor sensor = device as FroniusSensor;
            return $"{device.ID} caption={sensor?.Caption} power={sensor?.Power} energy={sensor?.Energy} available={device.isAvailable}";
        }

        private static void write(string line) => Console.WriteLine(line);

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on its UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: SOLNOTECExample <gateway address, for example 127.0.0.1:8080>"); return; }
            Application.Run(new MainForm(args[0]));
        }
    }
}
