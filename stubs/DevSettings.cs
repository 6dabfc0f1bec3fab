// Stand-in for the SDK's developer settings: the settings interfaces the application hands in,
// and the server the application was told to use.
namespace HP.Jarvis.DevSettings
{
    public interface IDeveloperSettings
    {
        bool IsCustomFeatureEnabled(string featureName);
    }

    public interface IAppSettings
    {
    }

    public enum stackTypes
    {
        dev,
        stage,
        proj,
        prod
    }

    public class CommonConventionsPerServer
    {
        public static CommonConventionsPerServer Singleton { get; } = new CommonConventionsPerServer();

        /// <summary>
        /// The server picked by the application; null when none was picked.
        /// </summary>
        public stackTypes? UseServer { get; set; }
    }
}
