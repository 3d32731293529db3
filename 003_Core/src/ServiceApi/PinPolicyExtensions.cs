/*
 * Derives text from a smart card PIN policy: a default PIN that meets it, the character classes it
 * permits, and a readable summary of its limits and options.
 */
using Windows.Devices.SmartCards;

namespace ServiceApi;

public static class PinPolicyExtensions
{
    /// <summary>
    /// Takes one sample character per class not disallowed, then pads with the first one up to
    /// MinLength. With digits required, lowercase allowed, the rest disallowed and MinLength 6,
    /// this gives '1a' plus '1111', so '1a1111'. Needs at least one permitted class and a MinLength
    /// not below the class count, or First or the string constructor throws.
    /// </summary>
    public static string DefaultPin(this SmartCardPinPolicy pinPolicy)
    {
        var chars = pinPolicy.AllowedChars();
        var pin = string.Join(string.Empty, chars);
        pin += new string(chars.First(), (int)pinPolicy.MinLength - pin.Length);
        return pin;
    }

    public static char[] AllowedChars(this SmartCardPinPolicy pinPolicy)
    {
        var required =
            new Dictionary<char, SmartCardPinCharacterPolicyOption>
            {
                    { '1', pinPolicy.Digits },
                    { 'a', pinPolicy.LowercaseLetters },
                    { 'A', pinPolicy.UppercaseLetters },
                    { '$', pinPolicy.SpecialCharacters },
            }.Where(x => x.Value != SmartCardPinCharacterPolicyOption.Disallow);
        return required.Select(x => x.Key).ToArray();
    }

    public static string AsString(this SmartCardPinPolicy pinPolicy)
    {
        System.Text.StringBuilder stringBuilder = new();
        _ = stringBuilder.Append("minlen ");
        _ = stringBuilder.Append(pinPolicy.MinLength);
        _ = stringBuilder.Append(" maxlen ");
        _ = stringBuilder.Append(pinPolicy.MaxLength);
        _ = stringBuilder.Append(" uppercase ");
        _ = stringBuilder.Append(pinPolicy.UppercaseLetters.OptionAsString());
        _ = stringBuilder.Append(" lowercase ");
        _ = stringBuilder.Append(pinPolicy.LowercaseLetters.OptionAsString());
        _ = stringBuilder.Append(" digits ");
        _ = stringBuilder.Append(pinPolicy.Digits.OptionAsString());
        _ = stringBuilder.Append(" specialchars ");
        _ = stringBuilder.Append(pinPolicy.SpecialCharacters.OptionAsString());

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Any option other than RequireAtLeastOne or Allow reads as Disallowed.
    /// </summary>
    public static string OptionAsString(this SmartCardPinCharacterPolicyOption option)
    {
        return
            option ==
            SmartCardPinCharacterPolicyOption.RequireAtLeastOne
            ? "Required"
            : (option == SmartCardPinCharacterPolicyOption.Allow) ? "Allowed" : "Disallowed";
    }
}
