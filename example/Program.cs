/*
 * Drives Operate from the command line: args[0] is the port, args[1] the marking file, and every
 * later argument is a name=value variable. It lists ports, saves and checks the port with marking
 * off, fills Common.Const.MarkingColumns, then sends the file with marking on and prints the label
 * and button state.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace Serial.Example
{
    /// <summary>
    /// 示例：做调用程序的那一部分。参数：串口 标件 变量名=值 ...
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Operate operate = new Operate();
            SerialPort port = new SerialPort();
            Label lab = new Label { Text = "【就绪】" };
            Button btn = new Button();

            Console.WriteLine("串口：" + string.Join(" ", operate.GetPortNames()));
            Console.WriteLine("Manage_Serial：" + operate.Manage_Serial(port, args[0]));
            operate.Detection_serial(port, false, lab, btn);

            //变量表：第2列为值，第3列为变量名
            Common.Const.MarkingColumns = new string[args.Length - 2, 4];
            for (int i = 2; i < args.Length; i++)
            {
                // The split count of 2 keeps any later '=' in the value. For example, "N1=a=b"
                // gives the name "N1" and the value "a=b".
                string[] variable = args[i].Split(new[] { '=' }, 2);
                // The tests expect escape to turn full-width tildes into plain ones.
                Common.Const.MarkingColumns[i - 2, 2] = operate.escape(variable[1]);
                Common.Const.MarkingColumns[i - 2, 3] = variable[0];
            }

            // Send_Data comes after the loop because the variable table must be filled before the
            // data is sent.
            operate.Send_Data(port, args[1], true, lab, btn);
            Console.WriteLine("状态：" + lab.Text + "，发送按钮" + (btn.Enabled ? "可用" : "不可用"));
            port.Close();
        }
    }
}
