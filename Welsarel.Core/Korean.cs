namespace Welsarel.Core;

/// <summary>Korean <c>을/를</c> picked by the final syllable's 받침; <c>을(를)</c> when the word does not end in a Hangul syllable.</summary>
public static class Korean
{
    public static string ObjectParticle(string word)
    {
        var last = word.TrimEnd().LastOrDefault();
        // An empty or whitespace-only word yields '\0' and lands here too.
        if (last < 0xAC00 || last > 0xD7A3) return "을(를)";
        // Syllables are 0xAC00 + (initial*21 + vowel)*28 + final; final 0 means no 받침, as in 가 →
        // 를.
        return (last - 0xAC00) % 28 == 0 ? "를" : "을";
    }
}
