// Stand-in for TruckLib, which no package registry serves: the games' token type.
namespace TruckLib;

/// <summary>
/// A name of up to 12 characters of a-z, 0-9 and _, packed into a number in base 38 over
/// "\0", the digits, the letters and "_"; the first character is the lowest digit.
/// </summary>
public readonly struct Token
{
    private const string Alphabet = "\00123456789abcdefghijklmnopqrstuvwxyz_";

    public ulong Value { get; }

    internal Token(ulong value) => Value = value;

    public Token(string text)
    {
        if (text.Length > 12) throw new ArgumentException($"Token is longer than 12 characters: {text}", nameof(text));
        for (var i = text.Length - 1; i >= 0; i--)
        {
            var digit = Alphabet.IndexOf(text[i], 1);
            if (digit < 1) throw new ArgumentException($"Invalid character in token: {text}", nameof(text));
            Value = Value * 38 + (ulong)digit;
        }
    }

    public string String
    {
        get
        {
            var text = new System.Text.StringBuilder();
            for (var value = Value; value > 0; value /= 38) text.Append(Alphabet[(int)(value % 38)]);
            return text.ToString();
        }
    }

    public static implicit operator Token(string text) => new(text);
}
