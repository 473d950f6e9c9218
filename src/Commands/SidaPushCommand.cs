using Rhino;
using Rhino.Commands;

namespace SidaRhino.Commands;

/// <summary>
/// Sends the document to the chosen Sida project and writes the figures that come back.
/// </summary>
public class SidaPushCommand : Command
{
    internal static readonly SidaClient Client = new();

    public override string EnglishName => "SidaPush";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        => Push(doc) is null ? Result.Failure : Result.Success;

    /// <summary>
    /// The push SidaDraw and SidaLandscape start from: its snapshot is the current one.
    /// Answers null, having said why, when nothing was sent.
    /// </summary>
    internal static FigureLines? Push(RhinoDoc doc)
    {
        string? project = Meanings.Project(doc);
        if (project is null)
        {
            LiveLink.Say("먼저 이 문서의 Sida 프로젝트를 고르세요.", ok: false);
            return null;
        }
        try
        {
            IReadOnlyList<Meaning>? meanings = Client.Hello();
            if (meanings is null)
            {
                LiveLink.Say("Sida 앱이 꺼져 있습니다. Sida를 켠 뒤 다시 하세요.", ok: false);
                return null;
            }
            Dictionary<string, object?> snapshot = SnapshotBuilder.Build(doc, Meanings.Built(meanings), withMeshes: true);
            FigureLines figures = Client.Push(project, snapshot, SnapshotBuilder.Capture(doc, snapshot));
            foreach (string line in figures.Lines) RhinoApp.WriteLine($"Sida: {line}");
            LiveLink.Say($"Sida 프로젝트 {project}에 보냈습니다.");
            return figures;
        }
        catch (SidaException ex)
        {
            LiveLink.Say(ex.Message, ok: false);
            return null;
        }
    }
}
