using System;

namespace WelroFen
{
    /// <summary>
    /// One method pushed by PushMethod, kept until the matching PopMethod.
    /// </summary>
    public class StackEntry
    {
        public string ClassName { get; set; }

        public string MethodName { get; set; }

        public DateTime PushTime { get; set; }
    }
}
