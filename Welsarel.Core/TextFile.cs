using System.Text;

namespace Welsarel.Core;

/// <summary>
/// 계획 파일 읽기 — UTF-8(BOM 없음), UTF-8 BOM, CP949 를 받는다.
/// UTF-8 로 읽어 글자가 깨지면 CP949 로 읽고, 거기서도 맞지 않는 바이트는 대체 글자가 된다.
/// </summary>
public static class TextFile
{
    /// <summary>깨진 바이트에서 예외를 낸다 — 그래야 CP949 로 넘어간다</summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static string ReadUtf8OrCp949(string path) => Decode(File.ReadAllBytes(path));

    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        ReadOnlySpan<byte> bom = [0xEF, 0xBB, 0xBF];
        // After the BOM is stripped, the rest must still be strict UTF-8. The CP949 fallback below
        // applies only to files without a BOM.
        if (bytes.StartsWith(bom)) // UTF-8 BOM — BOM 은 글자가 아니다
            return StrictUtf8.GetString(bytes[bom.Length..]);
        try
        {
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // The provider must be registered before code page 949 can be looked up on .NET.
            // Registering it again on later calls is allowed.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The default replacement fallback turns bytes that are invalid in CP949 into
            // substitute characters instead of throwing.
            return Encoding.GetEncoding(949).GetString(bytes);
        }
    }
}
