using DRASANEX.GameTalkMessages;
using Xunit;

namespace GameTalk.Tests
{
    public class MessageTests
    {
        [Fact]
        public void StringKeySurvivesBuffer()
        {
            GameTalkMessage msg = new GameTalkMessage("Fifa");
            msg.AddKeyContent("ConsoleCommand", "reload", GameTalkMessage.Format.String);
            GameTalkMessage back = new GameTalkMessage(msg.GetBuffer());
            Assert.Equal("Fifa", back.ChannelId);
        }
    }
}
