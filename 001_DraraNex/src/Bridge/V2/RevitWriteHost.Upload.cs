/*
 * The off-thread end of export_document and export_model: the finished PDF is read, hashed and
 * PUT to the command's upload URL, and its receipt goes back through the pane's dispatcher; the
 * export log line is written off the UI thread.
 */
using System.Text.Json.Nodes;
using System.Windows.Threading;
using DraraNex.Utils;

namespace DraraNex.Bridge.V2;

partial class RevitWriteHost
{
    private async Task SendDocumentAsync(DocumentJob job, V2Message m, string commandId, ExportText text,
        Dispatcher? dispatcher, bool modelChanged)
    {
        ReceiptPayload receipt;
        try
        {
            await using var file = File.OpenRead(job.Expected);
            using var content = new CadV2ExportContent(file, "application/pdf");
            if (content.Bytes > m.MaxBytes)
                receipt = CadV2Export.Failed(commandId, "INVALID_REQUEST", CadV2Export.TooLargeMessage(m.MaxBytes, text),
                    job.Clock.ElapsedMilliseconds, false, text);
            else
            {
                await CadV2Io.PutAsync(job.Url, content).ConfigureAwait(false);
                receipt = CadV2Io.Sent(commandId, text, job.Clock.ElapsedMilliseconds, new JsonObject
                {
                    ["fileName"] = job.FileName, ["projectName"] = job.ProjectName, ["view"] = job.Entry.Name,
                    ["bytes"] = content.Bytes, ["sha256"] = content.Sha256, ["modelChanged"] = modelChanged,
                    ["pluginVersion"] = job.PluginVersion,
                });
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            receipt = FailedScrubbed(m, ex, job.Clock.ElapsedMilliseconds, job.Folder);
        }
        void Finish()
        {
            SendReceipt(m, job.Host, receipt, true, true);
            EndDocumentJob(job, receipt.Status == "succeeded" ? "the PDF was sent" : "the send failed (" + receipt.ReasonCode + ")");
        }
        if (dispatcher is null) Finish();
        else _ = dispatcher.InvokeAsync(Finish);
    }

    /// <summary>Writes the line to the dev-build log off the UI thread; the task ends once it is written.</summary>
    private static Task PostToDevLogConfirmedAsync(string line) => Task.Run(() => DevBuildLog.Write(line));
}
