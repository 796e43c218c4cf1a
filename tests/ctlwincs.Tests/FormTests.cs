using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ctlwincs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ctlwincs.Tests
{
    public class FormTests
    {
        const string Port = "/dev/null-panel";

        // Starts Form1 as Main does, with the given user settings stored before.
        internal static Form1 Start(string portName, string chibimoSetting)
        {
            ctlwincs.Properties.Settings.Default["portName"] = portName;
            ctlwincs.Properties.Settings.Default["chibimoSetting"] = chibimoSetting;
            var form = new Form1();
            form.Show();
            Application.DoEvents();
            return form;
        }

        internal static void Quit(Form1 form)
        {
            Private.Call(form, "Application_ApplicationExit", form, EventArgs.Empty);
            form.Dispose();
        }

        internal static T Control<T>(Form1 form, string name)
        {
            return Private.Get<T>(form, name);
        }

        [Fact]
        public void DisplayListShowsTheXScreenAndRememberedIndexes()
        {
            var form = Start(Port, "LS027B4DH01:2:TopLeft:Binary:0,0,400,240");
            try
            {
                var display = Control<ComboBox>(form, "comboboxDisplay");
                Size size = Screen.PrimaryScreen.Bounds.Size;
                Assert.Equal(3, display.Items.Count);
                Assert.StartsWith(string.Format("1: {0}x{1}: ", size.Width, size.Height), (string)display.Items[0]);
                Assert.Equal("2: ----", display.Items[1]);
                Assert.Equal("3: ----", display.Items[2]);
                Assert.Equal(2, display.SelectedIndex);
            }
            finally
            {
                Quit(form);
            }
        }

        [Fact]
        public void SourceAreasReachTheDescriptor()
        {
            var form = Start(Port, "LS027B4DH01:0:Specified:Binary:10,20,200,120");
            try
            {
                var cd = Private.Get<SortedDictionary<string, ChibimoDescriptor>>(form, "_chibimoDic")[Port];

                Control<RadioButton>(form, "radioAreaAll").Checked = true;
                Assert.Equal(new Rectangle(Point.Empty, Screen.PrimaryScreen.Bounds.Size), cd.SourceDisplayRect);

                Control<RadioButton>(form, "radioAreaTopLeft").Checked = true;
                Assert.Equal(new Rectangle(0, 0, 400, 240), cd.SourceDisplayRect);

                Control<RadioButton>(form, "radioAreaSpecific").Checked = true;
                Assert.Equal(new Rectangle(10, 20, 200, 120), cd.SourceDisplayRect);
                Assert.IsType<ChibimoDevice_LS027B4DH01>(cd.Device);

                Control<TextBox>(form, "textboxAreaX").Text = "x";
                Control<TextBox>(form, "textboxAreaY").Text = "-3";
                Control<TextBox>(form, "textboxAreaW").Text = "";
                Control<TextBox>(form, "textboxAreaH").Text = "0";
                Assert.Equal(new Rectangle(0, 0, 100, 1), cd.SourceDisplayRect);
            }
            finally
            {
                Quit(form);
            }
        }
    }
}
