using System.Threading.Tasks;
using Microsoft.JSInterop;
using AlsaNor.App;

namespace AlsaNor.Ui.Web;

/// <summary>
/// Hands bytes to <c>trio.download</c> in the browser as base64. Does nothing
/// while no JavaScript runtime is attached.
/// </summary>
public sealed class BrowserFileDownloads : IFileDownloads
{
    private readonly JsBridge js;

    public BrowserFileDownloads(JsBridge js) => this.js = js;

    /// <inheritdoc />
    public async Task SaveAsync(string suggestedFileName, string contentType, byte[] content)
    {
        // Read once so a later change to the bridge cannot turn it null between the check and the
        // call.
        var runtime = js.Runtime;

        // With no runtime the save is silently dropped, with no error for the caller.
        if (runtime is null)
        {
            return;
        }

        // The bytes go as a base64 string, which is about four thirds the raw size, for example
        // 300 bytes become 400 characters.
        await runtime.InvokeVoidAsync(
            "trio.download", suggestedFileName, contentType, Convert.ToBase64String(content));
    }
}
