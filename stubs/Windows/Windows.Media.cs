// Stand-in for the WinRT audio graph (Windows.Media, Windows.Media.Audio, Windows.Media.Render).
// There is no sound device here: a file input node reads a WAV file's real length through
// NAudio.Core, keeps its position by a clock while started and raises FileCompleted, on a timer
// thread as the real graph does on its own, when the position reaches the end.
using System.Diagnostics;
using NAudio.Wave;
using Windows.Foundation;
using Windows.Media.Render;
using Windows.Storage;

namespace Windows.Media
{
    public enum AudioProcessing { Default, Raw }
}

namespace Windows.Media.Render
{
    public enum AudioRenderCategory { Other, Media }
}

namespace Windows.Media.Audio
{
    public enum AudioGraphCreationStatus { Success, DeviceNotAvailable, FormatNotSupported, UnknownFailure }

    public enum AudioDeviceNodeCreationStatus { Success, DeviceNotAvailable, FormatNotSupported, UnknownFailure }

    public enum AudioFileNodeCreationStatus { Success, FileNotFound, InvalidFileType, FormatNotSupported, UnknownFailure }

    public sealed class AudioGraphSettings
    {
        public AudioGraphSettings(AudioRenderCategory audioRenderCategory) => AudioRenderCategory = audioRenderCategory;

        public AudioRenderCategory AudioRenderCategory { get; }
        public AudioProcessing DesiredRenderDeviceAudioProcessing { get; set; }
    }

    public sealed record CreateAudioGraphResult(AudioGraphCreationStatus Status, AudioGraph? Graph);

    public sealed record CreateAudioDeviceOutputNodeResult(AudioDeviceNodeCreationStatus Status, AudioDeviceOutputNode? DeviceOutputNode);

    public sealed record CreateAudioFileInputNodeResult(AudioFileNodeCreationStatus Status, AudioFileInputNode? FileInputNode);

    public sealed class AudioGraph : IDisposable
    {
        private AudioGraph() { }

        /// <summary>
        /// This stub always reports Success with a graph; the real AudioGraph.CreateAsync can
        /// report a failure status such as DeviceNotAvailable when no audio device is usable.
        /// </summary>
        public static Task<CreateAudioGraphResult> CreateAsync(AudioGraphSettings settings) =>
            Task.FromResult(new CreateAudioGraphResult(AudioGraphCreationStatus.Success, new AudioGraph()));

        /// <summary>
        /// Here this is always Success as well, whereas the real call returns a failure status when
        /// no output device is available.
        /// </summary>
        public Task<CreateAudioDeviceOutputNodeResult> CreateDeviceOutputNodeAsync() =>
            Task.FromResult(new CreateAudioDeviceOutputNodeResult(AudioDeviceNodeCreationStatus.Success, new AudioDeviceOutputNode()));

        /// <summary>Only WAV files can be read here; any other file gives FormatNotSupported.</summary>
        public Task<CreateAudioFileInputNodeResult> CreateFileInputNodeAsync(StorageFile file)
        {
            try
            {
                using var reader = new WaveFileReader(file.Path);
                return Task.FromResult(new CreateAudioFileInputNodeResult(AudioFileNodeCreationStatus.Success, new AudioFileInputNode(reader.TotalTime)));
            }
            catch (FormatException)
            {
                return Task.FromResult(new CreateAudioFileInputNodeResult(AudioFileNodeCreationStatus.FormatNotSupported, null));
            }
        }

        /// <summary>No device to start: each input node keeps its own clock.</summary>
        public void Start() { }

        public void Dispose() { }
    }

    public sealed class AudioDeviceOutputNode : IDisposable
    {
        internal AudioDeviceOutputNode() { }

        public void Dispose() { }
    }

    public sealed class AudioFileInputNode : IDisposable
    {
        private readonly object _lock = new();
        private readonly Stopwatch _clock = new();
        private readonly List<AudioDeviceOutputNode> _outgoing = new();
        private TimeSpan _startPosition;
        private Timer? _endTimer;
        private int _generation;

        internal AudioFileInputNode(TimeSpan duration) => Duration = duration;

        public event TypedEventHandler<AudioFileInputNode, object>? FileCompleted;

        public TimeSpan Duration { get; }
        /// <summary>
        /// Here the value is only stored: nothing in this stub reads it, while the real node scales
        /// its output volume by it.
        /// </summary>
        public double OutgoingGain { get; set; } = 1.0;

        public TimeSpan Position
        {
            get
            {
                lock (_lock)
                {
                    var position = _startPosition + _clock.Elapsed;
                    return position < Duration ? position : Duration;
                }
            }
        }

        public void AddOutgoingConnection(AudioDeviceOutputNode destination) => _outgoing.Add(destination);

        public void RemoveOutgoingConnection(AudioDeviceOutputNode destination) => _outgoing.Remove(destination);

        public void Start()
        {
            lock (_lock)
            {
                if (_clock.IsRunning)
                    return;
                _clock.Restart();
                ScheduleEnd();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _startPosition = Position;
                _clock.Reset();
                CancelEnd();
            }
        }

        public void Seek(TimeSpan position)
        {
            lock (_lock)
            {
                _startPosition = position;
                if (_clock.IsRunning)
                {
                    _clock.Restart();
                    ScheduleEnd();
                }
            }
        }

        public void Dispose() => Stop();

        private void ScheduleEnd()
        {
            CancelEnd();
            var generation = _generation;
            var remaining = Duration - _startPosition;
            _endTimer = new Timer(_ => OnEnd(generation), null, remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        private void CancelEnd()
        {
            _generation++;
            _endTimer?.Dispose();
            _endTimer = null;
        }

        private void OnEnd(int generation)
        {
            lock (_lock)
            {
                if (generation != _generation)
                    return;
                _startPosition = Duration;
                _clock.Reset();
                CancelEnd();
            }
            FileCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
