/*
 * Reads boolean desktop options from a JSON array of key/data pairs. Each option stays false
 * unless a matching entry sets it, which is also the state the parameterless constructor leaves.
 */
using Logger;
using Newtonsoft.Json.Linq;
using System;

namespace Fenbebex;

public class DesktopExtensions
{
    public bool HybridProfile { get; }

    public bool DeleteDisabled { get; }

    public bool DisableActivateButton { get; }

    public DesktopExtensions()
    { }

    public DesktopExtensions(JArray desktopExtensions)
    {
        // Keys match property names ignoring case. Data other than "true" or "false" gives false,
        // and a later duplicate overrides an earlier one.
        foreach (var desktopExtension in desktopExtensions)
        {
            // An entry without "key" or "data" throws here.
            var key = desktopExtension["key"]!.ToString();
            var data = desktopExtension["data"]!.ToString();

            if (key != null)
            {
                if (IsPropName(nameof(HybridProfile), key))
                {
                    HybridProfile = ParseBool(data, false);
                    continue;
                }

                if (IsPropName(nameof(DeleteDisabled), key))
                {
                    DeleteDisabled = ParseBool(data, false);
                    continue;
                }

                if (IsPropName(nameof(DisableActivateButton), key))
                {
                    DisableActivateButton = ParseBool(data, false);
                    continue;
                }
            }

            // Matched keys continue before this line, so only unknown keys are logged.
            Log.Warn("Ignore unknown key " + key);
        }
    }

    private static bool IsPropName(string prop, string value) => string.Equals(prop, value, StringComparison.OrdinalIgnoreCase);
    private static bool ParseBool(string value, bool def = false) => bool.TryParse(value, out var newValue) ? newValue : def;
}
