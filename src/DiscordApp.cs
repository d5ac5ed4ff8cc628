using DiscordRPC;

namespace OpenGLBrickPile
{
    /// <summary>
    /// Discord rich presence for the editor: the map being built is shown on the user's profile.
    /// </summary>
    class DiscordApp
    {
        private DiscordRpcClient client;

        public void Initialize(string applicationId)
        {
            client = new DiscordRpcClient(applicationId);
            client.Initialize();
        }

        public void UpdatePresence(string details, string state)
        {
            client?.SetPresence(new RichPresence() { Details = details, State = state });
        }

        public void Dispose()
        {
            client?.Dispose();
        }
    }
}
