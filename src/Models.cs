using System.Collections.Generic;

namespace SidaRhino;

/// <summary>프로젝트의 화살표. Built는 새 표면을 지었다는 표시일 뿐입니다.</summary>
public sealed record Meaning(string Code, string Word, bool Built);

/// <summary>보내기 한 번에 받는 선들과 그 스냅샷의 id.</summary>
public sealed record FigureLines(IReadOnlyList<string> Lines, string SnapshotId);
