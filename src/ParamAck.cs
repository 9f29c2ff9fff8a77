namespace BKScope
{
    /// <summary>
    /// Result and Error are free strings; AverageCurrent is a double, so it reads 0 when never set.
    /// </summary>
    public class ParamAck
    {
        /// <summary>
        /// 제어 명령어
        /// </summary>
        public string Cmd { get; set; }

        /// <summary>
        /// 소자명
        /// </summary>
        public string DevNumber { get; set; }

        /// <summary>
        /// 측정결과
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// 오류검출
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// 측정항목
        /// </summary>
        public string TestItem { get; set; }

        /// <summary>
        /// 전류 측정결과
        /// </summary>
        public double AverageCurrent { get; set; }
    }
}
