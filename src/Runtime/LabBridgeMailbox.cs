/*
 * Passes commands and results between an outside client and the game through files in one
 * directory. A background thread claims the text of command.txt and hands it to TryTakeCommand. It
 * then waits for Respond and swaps the answer, with a UTC timestamp line in front, into
 * result.txt. While a command is outstanding, no new one is read, so at most one request is in
 * flight. Dispose only raises a flag; the thread leaves its loop after the current sleep and
 * deletes its temporary file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace PeakFortnite.Runtime;

internal sealed class LabBridgeMailbox : IDisposable
{
    private const int CommandPollMilliseconds = 500;
    private const int ResponsePollMilliseconds = 100;
    private readonly string _commandPath;
    private readonly string _resultPath;
    private readonly string _temporaryPath;
    private string? _command;
    private string? _response;
    private int _stopped;

    internal LabBridgeMailbox(string directory)
    {
        _commandPath = Path.Combine(directory, "command.txt");
        _resultPath = Path.Combine(directory, "result.txt");
        // The GUID gives each instance its own temporary file, even when two instances share a
        // directory.
        _temporaryPath = Path.Combine(directory,
            "result-" + Guid.NewGuid().ToString("N") + ".tmp");
        new Thread(Run) { IsBackground = true, Name = "PEAK lab bridge" }.Start();
    }

    private bool Stopped => Volatile.Read(ref _stopped) != 0;
    internal bool ResponsePending => Volatile.Read(ref _response) != null;

    internal bool TryTakeCommand(out string command)
    {
        command = Volatile.Read(ref _command);
        if (command == null) return false;
        // Clearing the slot makes each command take-once; the thread publishes no other command
        // until this one's response has been written.
        Volatile.Write(ref _command, null);
        return true;
    }

    internal void Respond(string result)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        // A result is stored only when none is waiting, so a second Respond before the thread has
        // flushed the first throws instead of overwriting it.
        if (Interlocked.CompareExchange(ref _response, result, null) != null)
            throw new InvalidOperationException("A lab bridge response is already pending.");
    }

    public void Dispose() => Volatile.Write(ref _stopped, 1);

    private void Run()
    {
        bool hasCommand = false;
        bool temporaryWritten = false;
        try
        {
            while (!Stopped)
            {
                try
                {
                    if (!hasCommand)
                    {
                        string? command = ClaimCommand();
                        if (command != null)
                        {
                            hasCommand = true;
                            Volatile.Write(ref _command, command);
                        }
                    }
                    else
                    {
                        string? result = Volatile.Read(ref _response);
                        if (result != null)
                        {
                            // The flag survives a failed Replace or Move, so the next pass retries
                            // moving the same temporary file instead of rewriting it with a new
                            // timestamp.
                            if (!temporaryWritten)
                            {
                                string directive = DateTime.UtcNow
                                    .ToString("O", CultureInfo.InvariantCulture);
                                File.WriteAllText(_temporaryPath, directive + "\n" + result);
                                temporaryWritten = true;
                            }
                            // Replace swaps an existing result.txt without keeping a backup; Move
                            // covers the first response, when result.txt does not exist yet.
                            if (File.Exists(_resultPath))
                                File.Replace(_temporaryPath, _resultPath, null);
                            else
                                File.Move(_temporaryPath, _resultPath);
                            temporaryWritten = false;
                            Volatile.Write(ref _response, null);
                            hasCommand = false;
                        }
                    }
                }
                catch (IOException)
                {
                    // The client is briefly replacing command.txt. Preserve a built
                    // result in _temporaryPath and retry without losing either file.
                }
                catch (UnauthorizedAccessException)
                {
                }
                // Polls every 500 ms while idle and every 100 ms while a response is awaited. A
                // missing command.txt throws FileNotFoundException, an IOException, and is simply
                // retried.
                Thread.Sleep(hasCommand ? ResponsePollMilliseconds : CommandPollMilliseconds);
            }
        }
        finally
        {
            try
            {
                File.Delete(_temporaryPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private string? ClaimCommand()
    {
        // FileShare.None makes the claim exclusive; if the client still has the file open, opening
        // throws IOException and a later poll retries.
        using var stream = new FileStream(_commandPath, FileMode.Open,
            FileAccess.ReadWrite, FileShare.None);
        if (stream.Length == 0) return null;
        string command;
        // leaveOpen keeps the stream usable for the truncation below after the reader is disposed.
        using (var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
            command = reader.ReadToEnd().Trim();
        // Whitespace-only content is left untouched and counts as no command.
        if (command.Length == 0) return null;
        stream.SetLength(0);
        return command;
    }
}
