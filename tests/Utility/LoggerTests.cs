using DGUSUtility.Common;
using Xunit;

namespace DGUS.Tests.Utility
{
    public class LoggerTests
    {
        [Fact]
        public void SubscriberReceivesLevelAndStampedText()
        {
            LogEventArgs got = null;
            // Filtered on the text, since the logger is shared and other messages may arrive.
            System.EventHandler<LogEventArgs> handler = (s, e) => { if (e.Text.EndsWith("disk full")) got = e; };
            Logger.GetInstance().LogHandlers += handler;
            try
            {
                Logger.Warn("disk full");
            }
            finally
            {
                // Unsubscribed in finally so the handler never outlives this test.
                Logger.GetInstance().LogHandlers -= handler;
            }

            Assert.NotNull(got);
            Assert.Equal((int)LogLevel.Warn, got.Level);
            Assert.Matches(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\] disk full$", got.Text);
        }
    }
}
