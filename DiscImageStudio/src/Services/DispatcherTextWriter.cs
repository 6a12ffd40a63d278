/*
 * Collects written characters into a shared buffer and hands each finished line, newline included,
 * to a callback that runs asynchronously on the given dispatcher's thread. Write(string) feeds
 * characters one at a time through Write(char), and Flush sends whatever partial line remains. A
 * lock guards the buffer so several threads can write, while posting to the dispatcher happens
 * after the lock is released.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Threading;

namespace DiscImageStudio.Services;

/// <summary>
/// A <see cref="TextWriter"/> that forwards complete lines to a UI callback on a
/// <see cref="Dispatcher"/>.
/// </summary>
internal sealed class DispatcherTextWriter : TextWriter
{
    private readonly Dispatcher _dispatcher;
    private readonly Action<string> _append;
    private readonly StringBuilder _buffer = new();
    private readonly object _gate = new();

    internal DispatcherTextWriter(Dispatcher dispatcher, Action<string> append)
    {
        _dispatcher = dispatcher;
        _append = append;
    }

    public override Encoding Encoding => Encoding.UTF8;

    public override void Write(char value)
    {
        string? complete = null;
        lock (_gate)
        {
            _buffer.Append(value);
            if (value == '\n')
            {
                // The text keeps its terminator, so a "\r\n" pair arrives as one line ending in
                // both characters.
                complete = _buffer.ToString();
                _buffer.Clear();
            }
        }
        if (complete is not null)
            Dispatch(complete);
    }

    public override void Write(string? value)
    {
        if (value is null)
            return;
        foreach (var ch in value)
            Write(ch);
    }

    public override void Flush()
    {
        string pending;
        lock (_gate)
        {
            pending = _buffer.ToString();
            _buffer.Clear();
        }
        if (pending.Length > 0)
            Dispatch(pending);
    }

    private void Dispatch(string text)
    {
        _dispatcher.BeginInvoke(new Action(() => _append(text)), DispatcherPriority.Background);
    }
}
