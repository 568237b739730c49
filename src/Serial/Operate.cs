/*
 * Drives a marking controller over a serial port for a WinForms screen, taking port settings from
 * the MarkingSerial, MarkingRate, MarkingVerify, MarkingData and MarkingStop keys of SP.xml and
 * requiring that the chosen port appear in the list from GetPortNames. Detection_serial applies
 * the saved settings, opens the port and checks that the controller answers GETVERSION. Send_Data
 * uses an already open port, or calls Detection_serial with keepOpen true, then sends LOADFILE,
 * one SETVAR per row of Common.Const.MarkingColumns and optionally RUN. Manage_Serial test-opens a
 * chosen port and saves it as MarkingSerial. Failures show a message box, and the connect paths
 * also mark the passed label and disable the passed button.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Security.Permissions;
using Microsoft.Win32;

namespace Serial
{
    /// <summary>
    /// Holds no port of its own; each method works on the SerialPort, Label and Button that the
    /// caller passes in.
    /// </summary>
    public class Operate
    {
        /// <summary>
        /// Reads and updates SP.xml; every setting lookup here passes the path built by
        /// Function.getImgPath("SP.xml", true).
        /// </summary>
        private Common.Xml_rw XML = new Common.Xml_rw();
        private Common.Function Function = new Common.Function();
        public Operate()
        {
         
        }

        /// <summary>
        /// 检测串口
        /// </summary>
         public void Detection_serial(SerialPort CK,bool keepOpen,Label Lab,Button Btn)
         {
           
             string[] portNames = GetPortNames();
             if (portNames.Length > 0)
             {
                 // The saved port must appear in the registry list. A name listed twice still
                 // counts, because only a zero count matters below.
                 int matches = 0;

                 string savedPort = XML.GetAppSettingValue(Function.getImgPath("SP.xml", true), "MarkingSerial");
                 for (int i = 0; i < portNames.Length; i++)
                 {
                     if (portNames[i] == savedPort)
                     {
                         matches++;
                     }
                 }

                 //不为0时说明SP.xml配置的串口在主机存在
                 if (matches != 0)
                 {
                     string portName = "";
                     string baudRate = "";
                     string parity = "";
                     string dataBits = "";
                     string stopBits = "";

                     portName = XML.GetAppSettingValue(Function.getImgPath("SP.xml", true), "MarkingSerial");      //xml串口
                     baudRate = XML.GetAppSettingValue(Function.getImgPath("SP.xml", true), "MarkingRate");       //xml波特率
                     parity = XML.GetAppSettingValue(Function.getImgPath("SP.xml", true), "MarkingVerify");       //xml验证符
                     dataBits = XML.GetAppSettingValue(Function.getImgPath("SP.xml", true), "MarkingData");     //xml数据位
                     stopBits = XML.GetAppSettingValue(Function.getImgPath("SP.xml", true), "MarkingStop");     //xml停止位
                     //判断这五个值是否为空
                     if (portName != "" && baudRate != "" && parity != "" && dataBits != "" && stopBits != "")
                     {
                         // Closing first lets PortName be reassigned even if CK was open, since
                         // SerialPort rejects a PortName change while open.
                         CK.Close();
                         CK.PortName = portName;
                         CK.BaudRate = Int32.Parse(baudRate);
                         // Parity and StopBits must be stored as enum member names such as "None"
                         // or "One". Parse exceptions from these lines are not caught in this
                         // method.
                         CK.Parity = (Parity)Enum.Parse(typeof(Parity), parity);
                         CK.DataBits = Int32.Parse(dataBits);
                         CK.StopBits = (StopBits)Enum.Parse(typeof(StopBits), stopBits);

                         //加异常捕捉，如果串口被占用就报错
                         try
                         {
                             CK.Open();
                         }
                         catch
                         {
                             MessageBox.Show("当前配置串口已被占用", "提示");
                             Lab.Text = "【打标数据发送失败】";
                             Lab.ForeColor = System.Drawing.Color.Red;
                             Btn.Enabled = false;
                             return ;
                         }
                         

                         //为打标做的初始化动作GETVERSION

                         CK.Write("GETVERSION \n");      //读取程序固件版本
                         // The timeout applies to the GETVERSION reply. ReadTo waits up to 1000 ms
                         // for a space; if none arrives it throws, and the port is closed and the
                         // button disabled.
                         CK.ReadTimeout =1000;
                         try
                         {
                             CK.ReadTo(" ");

                         }
                         catch
                         {
                             CK.Close();
                             MessageBox.Show("程序初始化失败！请检查串口连接，确认控制器已开机并在打标模式", "提示");
                             Lab.Text = "【打标数据发送失败】";
                             Lab.ForeColor = System.Drawing.Color.Red;
                             Btn.Enabled = false;
                              return ;
                          }

                         // Send_Data passes true so the verified port stays open for LOADFILE and
                         // SETVAR; callers passing false get a verified but closed port.
                         if (!keepOpen)
                         {
                             CK.Close();
                         }
                             
                                                 
                     }
                     else
                     {
                         MessageBox.Show("串口配置中有参数为空 需重置", "提示");
                         Lab.Text = "【打标数据发送失败】";
                         Lab.ForeColor = System.Drawing.Color.Red;
                         Btn.Enabled = false;
                     }
                 }
                 else
                 {
                     // A saved port that is absent on this host ends the method silently, leaving
                     // CK, the label and the button untouched.
                     return;
                 }


             }
             else
             {
                 MessageBox.Show("当前主机未检测到串口", "提示");
             }

         }

        /// <summary>
        /// 管理串口
        /// </summary>
        public string Manage_Serial(SerialPort Mck,string PN)
        {
            // Returns "yes" only when PN is in the registry list, opens with the SP.xml rate,
            // parity, data bits and stop bits, and is saved. Every other path shows a message and
            // returns "no".
            int matches=0;
            string[] portNames = GetPortNames();
                  for (int i = 0; i < portNames.Length; i++)
                  {
                      if (portNames[i] == PN)
                      {
                          matches++;
                      }
                  }
                  //不为0时说明指定的串口在主机存在
                  if (matches != 0)
                  {
                      

                      // Any exception from parsing the saved settings, assigning them or opening
                      // the port lands in the outer catch and is reported as the port being in
                      // use.
                      try
                      {
                          Mck.PortName = PN;
                          Mck.BaudRate = Int32.Parse(XML.GetAppSettingValue(Function.getImgPath("SP.xml", true), "MarkingRate"));
                          Mck.Parity = (Parity)Enum.Parse(typeof(Parity), XML.GetAppSettingValue(Function.getImgPath("SP.xml", true), "MarkingVerify"));
                          Mck.DataBits = Int32.Parse(XML.GetAppSettingValue(Function.getImgPath("SP.xml", true), "MarkingData"));
                          Mck.StopBits = (StopBits)Enum.Parse(typeof(StopBits), XML.GetAppSettingValue(Function.getImgPath("SP.xml", true), "MarkingStop"));
                          // Opening and closing is only a probe; on success Mck is left closed.
                          Mck.Open();
                          Mck.Close();

                          try
                          {
                              // Stores PN for the MarkingSerial setting, which Detection_serial
                              // reads on its next call; the rate and format keys are not changed.
                              XML.UpdateElement(Function.getImgPath("SP.xml", true), "configuration", PN, "name", "MarkingSerial");
                              return "yes";
                          }
                          catch
                          {
                              MessageBox.Show("保存失败", "提示");
                              return "no";
                          }
                          
                        
                      }
                      catch 
                      {
                          MessageBox.Show("当前配置串口已被占用", "提示");
                          return "no";
                      }
                     
                  }
                  else
                  {
                      MessageBox.Show("当前串口不存在", "提示");
                      return "no";
                   }
           }

        /// <summary>
        /// 打标下发数据
        /// </summary>
        public void Send_Data(SerialPort Ssp,string FileName,bool startMarking,Label Lab,Button Btn)
        {
            // An open port gets its own GETVERSION handshake here; a closed port gets it inside
            // Detection_serial.
            if (Ssp.IsOpen)
            {
                Ssp.Write("GETVERSION \n");      //检查程序固件版本
                Ssp.ReadTimeout = 1000;
                try
                {
                    Ssp.ReadTo(" ");
                }
                catch
                {
                    Ssp.Close();
                    MessageBox.Show("程序初始化失败！请检查串口连接，确认控制器已开机并在打标模式", "提示");
                    Lab.Text = "【打标数据发送失败】";
                    Btn.Enabled = false;
                    return ;
                }


                // The file is named first so the SETVAR values that follow apply to it, and RUN
                // comes last.
                Ssp.Write("LOADFILE " + FileName + " \r\n");        //以 LOADFILE 方式追加新加载进的标件


                if (Common.Const.MarkingColumns!=null)
                {
                   
                    // MarkingColumns is indexed as a two-dimensional array with four columns, so
                    // Length / 4 is its row count. For example, 3 rows give Length 12 and three
                    // SETVAR lines. Column 3 is the variable name and column 2 its value.
                    for (int i = 0; i < Common.Const.MarkingColumns.Length / 4; i++)
                    {
                        //包含一个变量标签的字符串加载
                        if (Common.Const.MarkingColumns[i, 2].ToString() != "")
                        {

                            // ToSpace escapes spaces in the value, so value "AB 12" for name V1 is
                            // sent as "SETVAR V1 AB\ 12 \r\n".
                            Ssp.Write("SETVAR " + Common.Const.MarkingColumns[i, 3].ToString()+" "+ToSpace(Common.Const.MarkingColumns[i, 2].ToString()) + " \r\n");
                        }
                        else
                        {
                            //空值以转义空格加载
                            Ssp.Write("SETVAR " + Common.Const.MarkingColumns[i, 3].ToString()  + " \\ \r\n");
                        }

                    }
                }
                
                if (startMarking)
                {
                    Ssp.Write("RUN \n");         //开始执行标刻动作
                }
            }
            else
            {
                try
                {
                    // Detection_serial opens, handshakes and keeps the port open. If it fails, it
                    // returns with the port closed; the Write below then throws, and the empty
                    // catch ends the method quietly.
                    Detection_serial(Ssp, true, Lab, Btn);

                    Ssp.Write("LOADFILE " + FileName + " \r\n");        //以 LOADFILE 方式追加新加载进的标件


                    if (Common.Const.MarkingColumns != null)
                    {

                        for (int i = 0; i < Common.Const.MarkingColumns.Length / 4; i++)
                        {
                            //包含一个变量标签的字符串加载
                            if (Common.Const.MarkingColumns[i, 2].ToString() != "")
                            {

                                Ssp.Write("SETVAR " + Common.Const.MarkingColumns[i, 3].ToString() +" " + ToSpace(Common.Const.MarkingColumns[i, 2].ToString()) + " \r\n");
                            }
                            else
                            {
                                //空值以转义空格加载
                                Ssp.Write("SETVAR " + Common.Const.MarkingColumns[i, 3].ToString() + " \\ \r\n");
                            }

                        }
                    }

                    if (startMarking)
                    {
                        Ssp.Write("RUN \n");         //开始执行标刻动作
                    }
                }
                catch
                { 
                }
                    
                
               
            }


        }
        /// <summary>
        /// 这个方法通过读取注册表来检测当前设备中可用的串口信息，这些信息存在指定的HKEY_LOCAL_MACHINE注册表路径中
        /// </summary>
        /// <returns></returns>
        public string[] GetPortNames()
        {
            RegistryKey Key = null;
            RegistryKey mykey = null;
            // 获得系统可用串口 
            string[] PortsName = null;
            // Read permission on SERIALCOMM is asserted only for this lookup and reverted in
            // finally.
            new RegistryPermission(RegistryPermissionAccess.Read, @"HKEY_LOCAL_MACHINE\HARDWARE\DEVICEMAP\SERIALCOMM").Assert();
            try
            {
                Key = Registry.LocalMachine;
                mykey = Key.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM", false);
                if (mykey != null)
                {
                    // Each value under SERIALCOMM maps a device to its port name, so the value
                    // data such as COM1 is collected, not the value names.
                    string[] names = mykey.GetValueNames();
                    PortsName = new string[names.Length];
                    for (int i = 0; i < names.Length; i++)
                    {
                        PortsName[i] = (string)mykey.GetValue(names[i]);
                    }
                }
            }
            finally
            {
                if (Key != null)
                    Key.Close();
                if (mykey != null)
                    mykey.Close();
                RegistryPermission.RevertAssert();
            }

            // A missing key yields an empty array rather than null, so callers can test Length
            // directly.
            if (PortsName == null)
            { PortsName = new string[] { }; }
            return PortsName;
        }

        #region 转义方法
        /// <summary>
        /// 字符串替换
        /// 把全角 ～ 替换为半角 ~
        /// </summary>  
        /// <param name="str"></param>     
        public string escape(string str)
        {
            // Only the full-width tilde is changed; every other character passes through.
            return str.Replace("～", "~");
        }

        /// <summary>
        /// 文本加载的时候把 " "  处理为  "\ "方法
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string ToSpace(string str)
        {
            // An empty value returns empty here; Send_Data sends its own escaped space for empty
            // values instead of calling this.
            if (str == "") return "";
            string result = "";
            // Builds the result one character at a time and turns each space into backslash-space,
            // so "A B" becomes "A\ B". Other characters, including existing backslashes, are
            // copied as they are.
            for (int i = 0; i <= str.Length - 1; i++)
            {
                string temp = str.Substring(i, 1);
                if (temp != " ")
                {
                    result += temp;
                }
                else
                    result += @"\ ";
            }
            return result;
        }
        #endregion


    }
}
