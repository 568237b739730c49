using System;
using System.IO;

namespace Common
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public class Function
    {
        /// <summary>
        /// 取文件的完整路径：root 为 true 时在程序目录下，为 false 时在程序目录的 Img 文件夹下
        /// </summary>
        public string getImgPath(string fileName, bool root)
        {
            // BaseDirectory is the program directory, not the working directory; e.g.
            // getImgPath("SP.xml", false) gives <program dir>\Img\SP.xml.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            return root ? Path.Combine(dir, fileName) : Path.Combine(dir, "Img", fileName);
        }
    }
}
