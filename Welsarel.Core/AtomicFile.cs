using System.Text;

namespace Welsarel.Core;

/// <summary>
/// 설정 파일을 원자적으로 쓴다 — <see cref="JsonSettings.Save"/> 의 연쇄 폭발 고리를 닫는 마개.
///
/// <b>왜 필요한가</b>: 기존 저장은 목적지에 곧바로 <c>File.WriteAllText</c> 했다. 그 사이 전원이 나가면 파일이
/// 잘려 로드가 예외를 던지고, <c>LoadOrCreate</c> 의 <c>catch { return Defaults; }</c> 가 그 결손 파일을
/// <b>덮어쓴다</b> — 그 순간 사용자의 설정, 그리고 설정 파일에만 있던 토글(<c>ShowProblemReportCard</c>)이
/// 함께 사라졌다.
///
/// <b>방법</b>: 같은 폴더의 고유 임시 파일에 쓰고 플러시(<c>FileOptions.WriteThrough</c>) 한 뒤 <c>File.Replace</c>
/// 로 목적지와 교체한다. 손상은 조용히 지나가도 데이터를 <b>지우면</b> 안 된다.
/// </summary>
public static class AtomicFile
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// <paramref name="path"/> 에 <paramref name="contents"/> 를 원자적으로 쓴다. 폴더가 없으면 만든다.
    /// 실패하면 예외가 나가며, 쓰려던 자리에 있던 파일은 온전한 채 남는다.
    /// </summary>
    public static void WriteAllText(string path, string contents)
    {
        string full = Path.GetFullPath(path);
        // A bare root such as "C:\" has no parent, and the temporary file must sit in the same
        // folder as the target.
        string? dir = Path.GetDirectoryName(full)
            ?? throw new ArgumentException("폴더가 없는 경로", nameof(path));
        // The temporary file is created in this folder, so it must exist before the stream opens.
        Directory.CreateDirectory(dir);

        // 고유 이름이어야 동시 쓰기 둘이 서로의 임시 파일을 섞지 않는다
        string tmp = Path.Combine(dir, $".{Path.GetFileName(full)}.{Guid.NewGuid():N}.tmp");

        // If the write fails partway, only the temporary file is damaged; the target stays as it
        // was.
        try
        {
            // WriteThrough: 미디어 캐시를 거치지 않고 곧장 쓴다 — Flush(true) 로 끝까지 확인
            using (var stream = new FileStream(
                tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 4096, FileOptions.WriteThrough))
            {
                // Written without a byte order mark, so the file starts directly with the text.
                stream.Write(Utf8NoBom.GetBytes(contents));
                // Flush(true) pushes the bytes to disk before the swap, so the swap never exposes
                // a half-written file.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(full))
            {
                // 목적지의 흔적(날짜·ACL)은 유지하고 내용만 갈아 끼운다 — 백업은 남기지 않는다
                File.Replace(tmp, full, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                // 중간 상태가 외부에 뚜렷하게 보이지 않는다(흔치 않은 레이스에서 덮어씀 가능성은 남는다)
                File.Move(tmp, full);
            }
        }
        finally
        {
            // 교체나 이동이 실패해 임시 파일이 남았으면 지운다 — 성공했으면 tmp 는 이미 없다
            if (File.Exists(tmp))
            {
                // Reached only when the replace or move failed; a delete error here would replace
                // the original exception.
                File.Delete(tmp);
            }
        }
    }
}
