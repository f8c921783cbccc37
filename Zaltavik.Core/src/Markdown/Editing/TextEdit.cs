namespace Zaltavik.Core.Markdown.Editing;

/// <summary>
/// 텍스트에 가하는 단일 치환 편집이다. <paramref name="Offset"/>에서 <paramref name="RemoveLength"/> 길이만큼을
/// <paramref name="Insert"/>로 바꾸며, <paramref name="SelectionStart"/>와 <paramref name="SelectionLength"/>는 편집 적용
/// 뒤 본문에서 커서가 놓일 오프셋과 길이다. 삽입만 하는 편집은 <paramref name="RemoveLength"/>를 0으로 둔다.
/// </summary>
/// <param name="Offset">치환을 시작하는 위치</param>
/// <param name="RemoveLength">치환될 위치로부터 제거할 길이. 제거가 없으면 0</param>
/// <param name="Insert">제거된 위치에 삽입할 문자열</param>
/// <param name="SelectionStart">편집 적용 뒤 본문에서 커서가 놓일 오프셋</param>
/// <param name="SelectionLength">편집 적용 뒤 본문에서 선택할 길이. 커서만 놓으면 0</param>
public sealed record TextEdit(int Offset, int RemoveLength, string Insert, int SelectionStart, int SelectionLength = 0)
{
    /// <summary>
    /// <paramref name="text"/>에 이 편집을 적용한 결과를 반환한다.
    /// </summary>
    /// <param name="text">편집을 적용할 원본 텍스트</param>
    /// <returns>치환과 삽입이 적용된 결과</returns>
    public string ApplyTo(string text)
        => text[..Offset] + Insert + text[(Offset + RemoveLength)..];
}
