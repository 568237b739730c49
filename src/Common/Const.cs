namespace Common
{
    /// <summary>
    /// 全局常量
    /// </summary>
    public static class Const
    {
        /// <summary>
        /// 打标变量表：由调用程序在下发数据前填写，每行一个变量，共四列，第2列为变量值，第3列为标件中的变量名
        /// </summary>
        public static string[,] MarkingColumns;
    }
}
