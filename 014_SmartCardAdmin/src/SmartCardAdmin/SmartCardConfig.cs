/*
 * Three settable strings naming a card, its minidriver and a version.
 */
namespace SmartCardAdmin
{
    public struct SmartCardConfig
    {
        public string Card { get; set; }
        public string Minidriver { get; set; }
        public string Version { get; set; }
    };
}
