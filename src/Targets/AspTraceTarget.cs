namespace WelroFen.Targets
{
    using System;
    using System.Web;
    using System.Xml.Serialization;

    [Serializable]
    public class AspTraceTarget : BaseTarget
    {
        #region Fields (1) 

        /// <summary>
        /// Set before Initialize first runs; after that the HttpContext is taken again only when
        /// another request is current.
        /// </summary>
        private bool _initialized;

        #endregion Fields 

        #region Constructors (1) 
        public AspTraceTarget()
        {
            Name = "AspTraceTarget";
        }

        #endregion Constructors 

        #region Properties (1) 

        [XmlIgnore]
        public HttpContext Context { get; set; }

        #endregion Properties 

        #region Methods (2) 

        // Private Methods (1) 

        private void Initialize()
        {
            // Takes the context of whatever request is current on this thread; in asynchronous
            // mode that may be none, and then nothing is logged until a request is current.
            Context = HttpContext.Current;
            if (Context != null)
                Context.Trace.IsEnabled = true;
        }

        // Public Methods (1) 

        public override bool LogMessage(LogEntry entry)
        {
            // A later request's context replaces that of the finished one.
            if (!_initialized || (HttpContext.Current != null && HttpContext.Current != Context))
            {
                _initialized = true;

                Initialize();
            }
            if (Context == null)
            {
                // Returning false reports the entry as not logged when no request context is
                // available.
                return false;
            }

            // Each entry overwrites the last one under the same key, so Items only holds the
            // latest formatted text.
            Context.Items["entry"] = FormatMessage(entry);

            if (entry.Level == LoggingLevel.ERROR || entry.Level == LoggingLevel.FATAL)
            {
                // ERROR and FATAL go to Trace.Warn so they stand out in the trace output; other
                // levels go to Trace.Write.
                Context.Trace.Warn(FormatMessage(entry));
            }
            else
            {
                Context.Trace.Write(FormatMessage(entry));
            }

            return true;
        }

        public override void ClearLog()
        {
            base.ClearLog();
            if (Context != null)
                Context.Items.Clear();
        }
        #endregion Methods 
    }
}
