/*
 * Reads the bot's current runtime settings and replaces them through Update.
 */
namespace Caldelia.Core.Runtime
{
    public interface IBotRuntimeSettingsProvider
    {
        BotRuntimeSettings Get();
        void Update(BotRuntimeSettings next);
    }
}
