using System.IO;
using System.IO.Pipes;
using Click2Dial.Core.Logging;
using Microsoft.UI.Dispatching;

namespace Click2Dial.App.Services;

/// <summary>
/// Keeps one running copy per user. A later copy hands its phone link, or an empty line for a
/// plain launch, to the running copy over a named pipe and quits.
/// </summary>
public static class SingleInstance
{
    private static readonly string Name = "RALNONO.Click2Dial." + Environment.UserName;

    /// <summary>Held for the life of the process; the first copy owns it.</summary>
    private static Mutex? _mutex;

    /// <summary>True when this copy is the first, which then listens for later ones.</summary>
    public static bool TryClaim(string? link)
    {
        _mutex = new Mutex(initiallyOwned: true, @"Local\" + Name, out var createdNew);
        if (!createdNew)
        {
            Send(link ?? "");
            return false;
        }

        var ui = DispatcherQueue.GetForCurrentThread();
        _ = Task.Run(() => ListenAsync(ui));
        return true;
    }

    private static void Send(string line)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(line);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            AppLog.Error("instance", "couldn't reach the running copy", ex);
        }
    }

    private static async Task ListenAsync(DispatcherQueue ui)
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe);
                var link = await reader.ReadLineAsync() ?? "";
                ui.TryEnqueue(() =>
                {
                    if (link.Length > 0)
                        App.MainWindow.HandleLink(link);
                    else
                        App.MainWindow.ShowFromTray();
                });
            }
            catch (IOException ex)
            {
                AppLog.Error("instance", "a later copy's message was lost", ex);
            }
        }
    }
}
