/*
 * Runs the form's version check end to end against a loopback HTTP server set as the default web
 * proxy, which answers every request with a chosen revision line followed by a URL line. Check
 * starts that server for a set number of requests and clicks button2 that many times, while a
 * timer polls the open forms to record and dismiss each message box. The tests compare the
 * recorded text and buttons with what each revision should produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ctlwincs;
using Xunit;

namespace ctlwincs.Tests
{
    public class VersionCheckTests
    {
        // Answers the given number of requests, whatever their path, with the version file's lines.
        static int Serve(string revision, int requests)
        {
            // Port 0 lets the OS pick a free port; the real port is read from LocalEndpoint and
            // returned before any request is served.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                for (int i = 0; i < requests; i++)
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var request = new StringBuilder();
                        var buf = new byte[4096];
                        // Reads until the blank line that ends the headers; any request body is
                        // ignored.
                        while (!request.ToString().Contains("\r\n\r\n"))
                            request.Append(Encoding.ASCII.GetString(buf, 0, stream.Read(buf, 0, buf.Length)));
                        var body = Encoding.ASCII.GetBytes(revision + "\nhttp://vendor.example/\n");
                        var head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                // Listening stops only after the requested count has been answered.
                listener.Stop();
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        // Presses 新バージョンをチェック the given number of times against one server, answering each dialog with No;
        // returns each dialog's text and buttons.
        static List<Tuple<string, MessageBoxButtons>> Check(string revision, int times)
        {
            // Every WebRequest that uses the default proxy goes to the loopback server, so
            // whatever URL the form fetches gets the canned answer.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Serve(revision, times));
            var form = FormTests.Start("/dev/null-panel", "LS027B4DH01:0:TopLeft:Binary:0,0,400,240");
            var shown = new List<Tuple<string, MessageBoxButtons>>();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                // A box that already has a result is skipped, so each dialog is recorded once even
                // if several ticks see it.
                if (box == null || box.DialogResult != DialogResult.None) return;
                shown.Add(Tuple.Create(Private.Get<string>(box, "msgbox_text"), Private.Get<MessageBoxButtons>(box, "msgbox_buttons")));
                // Setting a DialogResult on a modal form closes it.
                box.DialogResult = DialogResult.No;
            };
            try
            {
                timer.Start();
                for (int i = 0; i < times; i++)
                    FormTests.Control<Button>(form, "button2").PerformClick();
            }
            finally
            {
                timer.Dispose();
                FormTests.Quit(form);
            }
            return shown;
        }

        [Theory]
        [InlineData("20131231", "お使いのバージョンが最新です。", MessageBoxButtons.OK)]
        [InlineData("20140101", "新しいバージョンがあります。Webページを開きますか？", MessageBoxButtons.YesNo)]
        [InlineData("abc", "バージョンチェック中にエラーが起きました：\r\n", MessageBoxButtons.OK)]
        public void VersionCheckAnswersByRevision(string revision, string text, MessageBoxButtons buttons)
        {
            var shown = Check(revision, 1).Single();
            // StartsWith lets the error case match on its heading and line break alone.
            Assert.StartsWith(text, shown.Item1);
            Assert.Equal(buttons, shown.Item2);
        }

        [Fact]
        public void RepeatedChecksEachGetTheServersAnswer()
        {
            // Three clicks against a server set for three requests check that each click gets its
            // own answer and dialog.
            var shown = Check("20131231", 3);
            Assert.Equal(3, shown.Count);
            Assert.All(shown, s => Assert.Equal("お使いのバージョンが最新です。", s.Item1));
        }
    }
}
