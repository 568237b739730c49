/*
 * Integration tests for Operate. They run a bash controller stub on a pseudo-terminal at a
 * temporary path and compare the lines the stub prints with the commands each call is expected to
 * send. Each test gets a new class instance, and SP.xml is restored when the test ends. Message
 * captures any message box by reading a private field from the first open form.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Serial.Tests
{
    /// <summary>
    /// 启动打标控制器替身 stubs/controller，收集它打印的行
    /// </summary>
    public class Controller : IDisposable
    {
        /// <summary>
        /// A unique path under the temp directory, passed to the stub as the place to create its
        /// port.
        /// </summary>
        public readonly string Port = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lets the reader thread hand lines to Take on the test thread.
        /// </summary>
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private readonly Process process;

        public Controller()
        {
            // The relative path climbs four levels from the test output directory to reach
            // stubs/controller.
            process = Start("bash", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/controller") + " " + Port);
            // This is a background thread, so it cannot keep the test run alive. The loop ends
            // when the stub's output closes and ReadLine returns null.
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }) { IsBackground = true }.Start();
            // Waits for the READY handshake so the port exists before any test uses it. If no line
            // arrives within 5 seconds, Take yields null and the assertion fails.
            Assert.Equal(new[] { "READY " + Port }, Take(1));
        }

        /// <summary>
        /// 取替身接下来打印的 count 行，每行最多等 5 秒
        /// </summary>
        public string[] Take(int count)
        {
            // Each missing line becomes null, so the array always has count entries. For example,
            // Take(2) with one line waiting returns that line plus null after 5 more seconds.
            return Enumerable.Range(0, count).Select(i => lines.TryTake(out string line, 5000) ? line : null).ToArray();
        }

        public static Process Start(string file, string arguments)
        {
            // Redirecting standard output requires UseShellExecute to be false.
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        /// <summary>
        /// 以 SIGTERM 结束进程，让它收掉自己的伪终端
        /// </summary>
        public static void Stop(Process process)
        {
            // kill with no signal option sends SIGTERM. WaitForExit waits for the kill command,
            // not for the target process.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
        }

        public void Dispose()
        {
            Stop(process);
        }
    }

    /// <summary>
    /// IClassFixture shares one stub across all tests in the class, so its printed lines pile up
    /// across tests.
    /// </summary>
    public class OperateTests : IClassFixture<Controller>, IDisposable
    {
        private readonly Controller controller;
        private readonly Operate operate = new Operate();
        private readonly Common.Xml_rw xml = new Common.Xml_rw();
        private readonly string sp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SP.xml");
        private readonly string original;
        private readonly Label lab = new Label { Text = "就绪" };
        private readonly Button btn = new Button();

        public OperateTests(Controller controller)
        {
            this.controller = controller;
            // Snapshot of the config so Dispose can undo the changes that Set and Operate make
            // during the test.
            original = File.ReadAllText(sp);
        }

        public void Dispose()
        {
            File.WriteAllText(sp, original);
        }

        /// <summary>
        /// 执行 action，关闭其间弹出的消息框，返回消息框的内容（没有弹出时为 null）
        /// </summary>
        private static string Message(Action action)
        {
            string text = null;
            // A modal message box runs its own message loop, so this timer ticks while the box is
            // open. If no box appears, text stays null.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                    if (form != null)
                    {
                        // Reflection reads the form's private msgbox_text field before closing the
                        // form, which releases action.
                        text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            return text;
        }

        private void Set(string name, string value)
        {
            // Rewrites the element under configuration whose name attribute equals name.
            xml.UpdateElement(sp, "configuration", value, "name", name);
        }

        private void AssertUntouched()
        {
            Assert.Equal("就绪", lab.Text);
            Assert.True(btn.Enabled);
        }

        [Fact]
        public void GetPortNames_lists_the_controllers_port()
        {
            Assert.Contains(controller.Port, operate.GetPortNames());
        }

        [Fact]
        public void Manage_Serial_saves_the_chosen_port()
        {
            string answer = null;
            // Null means no message box appeared.
            Assert.Null(Message(() => answer = operate.Manage_Serial(new SerialPort(), controller.Port)));
            Assert.Equal("yes", answer);
            Assert.Equal(controller.Port, xml.GetAppSettingValue(sp, "MarkingSerial"));
        }

        [Fact]
        public void Manage_Serial_refuses_a_port_it_cannot_use()
        {
            string answer = null;
            Assert.Equal("当前串口不存在", Message(() => answer = operate.Manage_Serial(new SerialPort(), "/dev/absent")));
            Assert.Equal("no", answer);
            using (SerialPort open = new SerialPort(controller.Port))
            {
                // Opening the port first makes it occupied for the second call.
                open.Open();
                Assert.Equal("当前配置串口已被占用", Message(() => answer = operate.Manage_Serial(open, controller.Port)));
            }
            Assert.Equal("no", answer);
            // Neither refusal may change SP.xml.
            Assert.Equal(original, File.ReadAllText(sp));
        }

        [Fact]
        public void Detection_serial_checks_the_controller()
        {
            Set("MarkingSerial", controller.Port);
            using (SerialPort ck = new SerialPort())
            {
                // With false the port ends closed and with true it ends open. Each call should
                // cost one GETVERSION line.
                Assert.Null(Message(() => operate.Detection_serial(ck, false, lab, btn)));
                Assert.False(ck.IsOpen);
                Assert.Null(Message(() => operate.Detection_serial(ck, true, lab, btn)));
                Assert.True(ck.IsOpen);
            }
            AssertUntouched();
            Assert.Equal(new[] { "GETVERSION ", "GETVERSION " }, controller.Take(2));
        }

        [Fact]
        public void Detection_serial_reports_what_it_cannot_use()
        {
            //SP.xml 中的 COM1 在主机不存在：不提示，不改状态
            Assert.Null(Message(() => operate.Detection_serial(new SerialPort(), false, lab, btn)));
            AssertUntouched();

            //线路上没有控制器应答：提示，状态标红，发送按钮禁用
            string silent = controller.Port + "-silent";
            // socat links two raw ptys, and nothing ever answers on the other end.
            Process socat = Controller.Start("socat", "pty,raw,echo=0,link=" + silent + " pty,raw,echo=0,link=" + silent + ".other");
            try
            {
                // Waits until socat has created the link.
                while (!File.Exists(silent))
                {
                    Thread.Sleep(100);
                }
                // Registers the silent link in the registry's serial device map before
                // MarkingSerial is pointed at it.
                Registry.LocalMachine.CreateSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM").SetValue(@"\Device\Silent", silent);
                Set("MarkingSerial", silent);
                Assert.Equal("程序初始化失败！请检查串口连接，确认控制器已开机并在打标模式", Message(() => operate.Detection_serial(new SerialPort(), false, lab, btn)));
            }
            finally
            {
                // The finally block stops socat even if an assertion fails.
                Controller.Stop(socat);
            }
            Assert.Equal("【打标数据发送失败】", lab.Text);
            Assert.Equal(Color.Red, lab.ForeColor);
            Assert.False(btn.Enabled);

            //配置中有参数为空
            Set("MarkingSerial", controller.Port);
            // An empty MarkingRate should trigger the reset prompt.
            Set("MarkingRate", "");
            Assert.Equal("串口配置中有参数为空 需重置", Message(() => operate.Detection_serial(new SerialPort(), false, lab, btn)));
        }

        [Fact]
        public void Send_Data_loads_the_file_sets_its_variables_and_runs()
        {
            Set("MarkingSerial", controller.Port);
            // Only columns 2 (value) and 3 (name) are filled. N2 has an empty value.
            Common.Const.MarkingColumns = new string[,] { { "", "", "two words", "N1" }, { "", "", "", "N2" } };
            // A space in a value is sent as a backslash and a space, so the empty value becomes "\
            // ".
            string[] sent = { "GETVERSION ", "LOADFILE a.ezd ", @"SETVAR N1 two\ words ", @"SETVAR N2 \ " };
            using (SerialPort ssp = new SerialPort())
            {
                // Four Send_Data calls run in total, one on a closed port and one on an open port
                // for each flag.
                foreach (bool startMarking in new[] { false, true })
                {
                    //串口关闭时：先检测串口，打开后下发
                    ssp.Close();
                    Assert.Null(Message(() => operate.Send_Data(ssp, "a.ezd", startMarking, lab, btn)));
                    Assert.True(ssp.IsOpen);
                    //串口已打开时
                    Assert.Null(Message(() => operate.Send_Data(ssp, "a.ezd", startMarking, lab, btn)));
                }
            }
            AssertUntouched();
            // 4 + 4 lines for false and 6 + 6 for true, which makes the 20 lines taken.
            string[] run = sent.Concat(new[] { "RUN ", "MARK a.ezd N1=two words N2=" }).ToArray();
            Assert.Equal(sent.Concat(sent).Concat(run).Concat(run), controller.Take(20));
        }

        [Fact]
        public void escape_turns_full_width_tildes_into_plain_ones()
        {
            Assert.Equal("A~B~", operate.escape("A～B～"));
        }
    }
}
