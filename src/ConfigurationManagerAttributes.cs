/*
 * Tag object passed with each config entry; Plugin sets DispName as the setting's label.
 */
namespace MorePlayers
{
    internal sealed class ConfigurationManagerAttributes
    {
        public string? DispName;
        public int? Order;
    }
}
