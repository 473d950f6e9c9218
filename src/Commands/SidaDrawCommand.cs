using System.Text.Json;
using Rhino;
using Rhino.Commands;

namespace SidaRhino.Commands;

/// <summary>
/// Pushes the document, then draws the snapshot's ready diagrams beside the model.
/// </summary>
public class SidaDrawCommand : Command
{
    /// <summary>The kinds the panel asked for, or null for all; used by the next run only.</summary>
    public static IReadOnlyList<string>? Asked { get; set; }

    public override string EnglishName => "SidaDraw";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        IReadOnlyList<string>? asked = Asked;
        Asked = null;
        FigureLines? pushed = SidaPushCommand.Push(doc);
        if (pushed is null) return Result.Failure;
        string project = Meanings.Project(doc)!;

        return InOneUndoRecord(doc, "SidaDraw", "다이어그램을 그렸습니다", () =>
        {
            int drawn = 0;
            foreach ((string kind, string title, bool ready, string reason) in SidaPushCommand.Client.Diagrams(project, pushed.SnapshotId))
            {
                if (asked is not null && !asked.Contains(kind)) continue;
                if (!ready)
                {
                    LiveLink.Say($"{title}: {reason}", ok: false);
                    continue;
                }
                using JsonDocument drawing = SidaPushCommand.Client.Drawing(project, pushed.SnapshotId, kind);
                drawn += Drawer.Draw(doc, drawing.RootElement);
            }
            return drawn;
        });
    }

    /// <summary>Draws as one undo record, then says how many objects were drawn, or why nothing was.</summary>
    internal static Result InOneUndoRecord(RhinoDoc doc, string undoName, string said, Func<int> draw)
    {
        int drawn;
        uint undo = doc.BeginUndoRecord(undoName);
        try
        {
            drawn = draw();
        }
        catch (SidaException ex)
        {
            LiveLink.Say(ex.Message, ok: false);
            return Result.Failure;
        }
        finally
        {
            doc.EndUndoRecord(undo);
        }
        LiveLink.Say($"{said} (개체 {drawn}개).");
        return Result.Success;
    }
}
