namespace TELMEVO.ModuleTriggerEngine.Worker
{
    /// <summary>
    /// Settings of section "NSQ": where the worker consumes trigger events, how often it retries
    /// them and where it dead-letters them.
    /// </summary>
    public class NsqOptions
    {
        public string NsqdTcpAddress { get; set; } = "127.0.0.1:4150";
        public string Topic { get; set; } = "MODULE_TRIGGER_EVENTS";
        public string Channel { get; set; } = "module-trigger-engine";
        public int MaxAttempts { get; set; } = 5;
        public int BaseDelaySeconds { get; set; } = 5;
        public int MaxDelaySeconds { get; set; } = 300;
        public NsqDlqOptions Dlq { get; set; } = new();
    }

    public class NsqDlqOptions
    {
        public string ProducerNsqdTcpAddress { get; set; } = "127.0.0.1:4150";
        public string DlqTopic { get; set; } = "MODULE_TRIGGER_EVENTS_DLQ";
    }
}
