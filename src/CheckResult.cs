namespace IPChecker
{
    /// <summary>
    /// 检测结果
    /// </summary>
    class CheckResult
    {
        /// <summary>
        /// 是否成功。
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// 结果。
        /// </summary>
        public string Result { get; set; }
        /// <summary>
        /// 消息。
        /// </summary>
        public string Message { get; set; }
    }
}
