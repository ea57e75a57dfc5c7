// Replaces the client's Torritix.SupportAssist.Client.Utilities.KeyCodeConverters: registered by the plug-in, never called, so empty.
namespace Torritix.SupportAssist.Client.Utilities.KeyCodeConverters
{
    /// <summary>
    /// Converts key codes.
    /// </summary>
    public interface IKeyCodeConverter
    {
    }

    /// <summary>
    /// Converts key codes.
    /// </summary>
    public class KeyCodeConverter : IKeyCodeConverter
    {
    }
}
