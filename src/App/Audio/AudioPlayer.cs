/*
 * Plays one audio file at a time through a single AudioGraph. LoadFileAsync creates the graph and
 * its device output on first use, then builds a file input node wired to that output. Play, Stop,
 * Seek and Volume act on that input directly. The graph and output live until Dispose, while the
 * input is replaced whenever a different path is loaded and is released by Unload. Opened fires
 * after each successful load, including a reload of the same path, and Ended fires when the input
 * finishes the file.
 */
using System.Threading;
using Windows.Media.Audio;
using Windows.Storage;
using Windows.Media.Render;

namespace App.Audio;

/// <summary>
/// Windows audio-file playback using UWP's AudioGraph (Windows.Media.Audio).
/// </summary>
internal sealed class AudioPlayer : IDisposable
{
    /// <summary>
    /// Count of one, so only one LoadFileAsync or Unload runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AudioGraph? _graph;
    private AudioDeviceOutputNode? _output;
    private AudioFileInputNode? _input;
    /// <summary>
    /// Compared case-insensitively in LoadFileAsync to skip rebuilding the input, and cleared
    /// together with it.
    /// </summary>
    private string? _path;
    /// <summary>
    /// Set by Play and cleared by Stop, unload and file completion; it is not read back from the
    /// node.
    /// </summary>
    private bool _isPlaying;
    /// <summary>
    /// Kept even when nothing is loaded, so each new input node is given it at load time.
    /// </summary>
    private double _volume = 1.0;

    public event EventHandler? Opened;
    public event EventHandler? Ended;

    public bool IsLoaded => _input is not null;
    public bool IsPlaying => _isPlaying;
    public double Volume
    {
        get => _volume;
        set
        {
            // For example, 3.5 becomes 2.0 and -1 becomes 0.0.
            _volume = Math.Clamp(value, 0.0, 2.0);
            if (_input is not null)
            {
                try { _input.OutgoingGain = _volume; } catch { /* best effort */ }
            }
        }
    }

    public double DurationSeconds
    {
        get
        {
            try { return _input?.Duration.TotalSeconds ?? 0.0; }
            catch { return 0.0; }
        }
    }

    public double PositionSeconds
    {
        get
        {
            try { return _input?.Position.TotalSeconds ?? 0.0; }
            catch { return 0.0; }
        }
        set => Seek(value);
    }

    public async Task<bool> LoadFileAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // One caller at a time may create the graph or swap the input. Play, Stop, Seek and
        // Volume do not take this gate.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureGraphCreatedAsync(cancellationToken).ConfigureAwait(false);

            if (_input is not null && string.Equals(_path, path, StringComparison.OrdinalIgnoreCase))
            {
                // Same source is already loaded; just reset gain.
                _input.OutgoingGain = _volume;
                Opened?.Invoke(this, EventArgs.Empty);
                return true;
            }

            // The old node is stopped, disconnected and disposed before the new file is opened, so
            // at most one input feeds the output.
            DisposeInputInternal();

            // A file that is missing or cannot be accessed is a failed open too.
            StorageFile file;
            try { file = await StorageFile.GetFileFromPathAsync(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
            // A failed creation returns false after the old input was already released, leaving
            // nothing loaded.
            var inputResult = await _graph!.CreateFileInputNodeAsync(file);
            if (inputResult.Status != AudioFileNodeCreationStatus.Success || inputResult.FileInputNode is null)
                return false;

            _input = inputResult.FileInputNode;
            _path = path;

            _input.AddOutgoingConnection(_output!);
            _input.OutgoingGain = _volume;

            // Removing before adding keeps exactly one handler on the node.
            _input.FileCompleted -= OnFileCompleted;
            _input.FileCompleted += OnFileCompleted;

            Opened?.Invoke(this, EventArgs.Empty);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Play()
    {
        if (_graph is null || _input is null)
            return;

        // The graph is started on every Play, and a throw here is swallowed so the input is still
        // started.
        try { _graph.Start(); } catch { /* already running */ }
        try
        {
            _input.Start();
            // Set only if the input started without throwing.
            _isPlaying = true;
        }
        catch { /* already running */ }
    }

    public void Stop()
    {
        try { _input?.Stop(); } catch { /* not running */ }
        _isPlaying = false;
    }

    public void Seek(double seconds)
    {
        if (_input is null)
            return;

        var duration = DurationSeconds;
        // With a 180 s duration, 200 becomes 180 and -5 becomes 0. At a duration of 0.01 s or
        // less, only negatives are clamped.
        var clamped = duration > 0.01 ? Math.Clamp(seconds, 0.0, duration) : Math.Max(0.0, seconds);
        try { _input.Seek(TimeSpan.FromSeconds(clamped)); } catch { /* ignore */ }
    }

    public void Unload()
    {
        // A blocking wait, so a call made during a load waits until that load finishes.
        _gate.Wait();
        try { DisposeInputInternal(); }
        finally { _gate.Release(); }
    }

    private void DisposeInputInternal()
    {
        _isPlaying = false;
        if (_input is not null)
        {
            try { _input.FileCompleted -= OnFileCompleted; } catch { /* ignore */ }
            try { _input.Stop(); } catch { /* ignore */ }
            try { _input.RemoveOutgoingConnection(_output!); } catch { /* ignore */ }
            try { _input.Dispose(); } catch { /* ignore */ }
            _input = null;
        }
        _path = null;
    }

    /// <summary>
    /// Returns at once when both the graph and the output exist. Otherwise it builds a
    /// Media-category graph that asks for raw processing, then its device output. It throws
    /// InvalidOperationException on failure, which reaches the LoadFileAsync caller after the gate
    /// is released.
    /// </summary>
    private async Task EnsureGraphCreatedAsync(CancellationToken cancellationToken)
    {
        if (_graph is not null && _output is not null)
            return;

        var settings = new AudioGraphSettings(AudioRenderCategory.Media)
        {
            DesiredRenderDeviceAudioProcessing = Windows.Media.AudioProcessing.Raw
        };

        var graphResult = await AudioGraph.CreateAsync(settings);
        if (graphResult.Status != AudioGraphCreationStatus.Success || graphResult.Graph is null)
            throw new InvalidOperationException($"AudioGraph creation failed ({graphResult.Status}).");

        // A graph left by an earlier output failure is not reused, so it is disposed here.
        _graph?.Dispose();
        _graph = graphResult.Graph;

        var outputResult = await _graph.CreateDeviceOutputNodeAsync();
        if (outputResult.Status != AudioDeviceNodeCreationStatus.Success || outputResult.DeviceOutputNode is null)
            throw new InvalidOperationException($"AudioGraph output creation failed ({outputResult.Status}).");

        _output = outputResult.DeviceOutputNode;
    }

    private void OnFileCompleted(AudioFileInputNode sender, object args)
    {
        // Cleared before Ended is raised, so handlers see IsPlaying as false.
        _isPlaying = false;
        Ended?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // The input is detached before the output and graph are disposed, and the gate is disposed
        // last because Unload uses it.
        try { Unload(); } catch { /* ignore */ }
        try { _output?.Dispose(); } catch { /* ignore */ }
        try { _graph?.Dispose(); } catch { /* ignore */ }
        try { _gate.Dispose(); } catch { /* ignore */ }
    }
}
