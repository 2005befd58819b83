using System.IO;
using System.IO.Pipes;
using Agent.Core;
using Microsoft.Win32;

namespace Agent.Windows;

/// <summary>
/// De weg van de browserextensie naar het lopende programma. De browser start dit programma
/// als host (<see cref="BrowserHost.Run"/>); die geeft elk berichtje met <see cref="Send"/>
/// over een pijp van deze gebruiker door aan het lopende programma, dat er met
/// <see cref="Listen"/> een kenmerk van maakt.
/// </summary>
internal static class BrowserBridge
{
    private const int ConnectMilliseconds = 2000;

    // Named pipes are machine-wide, so the name carries the user; CurrentUserOnly keeps other
    // users off either end.
    private static string PipeName => $"{BrowserHost.Name}.{Environment.UserName}";

    // Where Chrome and Edge look for a host of the current user.
    private static readonly string[] HostKeys =
    [
        @"Software\Google\Chrome\NativeMessagingHosts",
        @"Software\Microsoft\Edge\NativeMessagingHosts",
    ];

    /// <summary>Geeft één berichtje aan het lopende programma; false als dat niet lukt.</summary>
    public static bool Send(string json)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(ConnectMilliseconds);
            NativeMessaging.Write(pipe, json);
            // Waits until the program has read it, so closing the pipe loses nothing.
            pipe.WaitForPipeDrain();
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Luistert op de achtergrond naar de host en geeft elk geldig berichtje aan
    /// <paramref name="hints"/>.</summary>
    public static void Listen(WebHints hints, FileLog log) => Task.Run(async () =>
    {
        try
        {
            while (true)
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                // The host checked the message already; it is checked again, since anything of
                // this user can write to the pipe.
                if (NativeMessaging.Read(pipe) is { } json && WebHintMessage.Parse(json, DateTimeOffset.Now) is { } hint)
                    hints.Note(hint);
            }
        }
        catch (IOException ex)
        {
            // Another copy of the program holds the pipe already; that copy gets the hints.
            log.Error("Browserkoppeling luistert niet", ex);
        }
    });

    /// <summary>Meldt de host aan bij Chrome en Edge voor deze gebruiker, of weer af.</summary>
    public static void Register(string dataDir, bool on)
    {
        var manifest = Path.Combine(dataDir, BrowserHost.Name + ".json");
        if (on)
            File.WriteAllText(manifest, BrowserHost.Manifest(Environment.ProcessPath!));
        foreach (var hosts in HostKeys)
        {
            var name = $@"{hosts}\{BrowserHost.Name}";
            if (on)
            {
                using var key = Registry.CurrentUser.CreateSubKey(name);
                key.SetValue("", manifest);
            }
            else
            {
                Registry.CurrentUser.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
            }
        }
        if (!on)
            File.Delete(manifest);
    }
}
