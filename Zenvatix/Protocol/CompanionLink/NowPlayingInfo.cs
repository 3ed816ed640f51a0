using System.Text;
using telbetia;

namespace Zenvatix.Protocol.CompanionLink
{
    /// <summary>
    /// Current playback state built from full NowPlaying updates and partial deltas, with a derived
    /// Status alongside the raw fields.
    /// </summary>
    public class NowPlayingInfo
    {
        public PlaybackStatus Status { get; set; }

        /// <summary>
        /// False when PlaybackState is null, so a delta that omits the state never counts as a
        /// stop.
        /// </summary>
        public bool IsStopped => PlaybackState == 3;

        /// <summary>
        /// Applies an incoming NowPlaying delta to a current state object and returns the updated state.
        /// </summary>
        /// <remarks>
        /// When the incoming object carries an Identifier or represents a stop (IsStopped is true, i.e. PlaybackState == 3),
        /// the incoming object is returned directly and no merging takes place.
        ///
        /// For all other deltas, the incoming fields that are non-null are applied on top of the current state,
        /// leaving all other fields untouched.
        /// </remarks>
        /// <param name="current">The current known state. May be mutated in place.</param>
        /// <param name="incoming">The incoming delta from a NowPlaying packet.</param>
        /// <returns>The updated current state, or the incoming object verbatim on a full refresh or stop.</returns>
        public static NowPlayingInfo Apply(NowPlayingInfo current, NowPlayingInfo incoming)
        {
            // Status is worked out before any merging, because merging would overwrite current's
            // rate and state and hide whether the incoming values changed.
            PlaybackStatus resolvedStatus = ResolveStatus(current, incoming);

            //Full refresh or stop event: no merging needed
            if (incoming.Identifier != null || incoming.IsStopped)
            {
                // On a full refresh the returned object replaces current, so fields the incoming
                // object lacks are dropped rather than kept from the old state.
                incoming.Status = resolvedStatus;
                return incoming;
            }

            // Current is changed in place, so any other holder of that reference sees the merged
            // values too.
            current.MergeFrom(incoming);
            current.Status = resolvedStatus;
            return current;
        }

        /// <summary>
        /// Stop wins first, then a changed rate, then a changed state; if none differ, the earlier
        /// Status is kept. For example, with a current rate of 1.0, an incoming rate of 0.0 gives
        /// Paused even when the incoming state says 1.
        /// </summary>
        public static PlaybackStatus ResolveStatus(NowPlayingInfo current, NowPlayingInfo incoming)
        {
            if (incoming.IsStopped)
                return PlaybackStatus.Stopped;

            //A changed PlaybackRate takes priority
            if (incoming.PlaybackRate != null && incoming.PlaybackRate != current.PlaybackRate)
                return incoming.PlaybackRate > 0 ? PlaybackStatus.Playing : PlaybackStatus.Paused;

            //Otherwise fall back to a changed PlaybackState
            if (incoming.PlaybackState != null && incoming.PlaybackState != current.PlaybackState)
                return MapPlaybackState(incoming.PlaybackState.Value);

            return current.Status;
        }

        /// <summary>
        /// Values other than 1, 2 and 3 map to Unknown, not to an exception.
        /// </summary>
        static PlaybackStatus MapPlaybackState(int value) => value switch
        {
            1 => PlaybackStatus.Playing,
            2 => PlaybackStatus.Paused,
            3 => PlaybackStatus.Stopped,
            _ => PlaybackStatus.Unknown
        };

        /// <summary>
        /// A non-null Identifier marks a full refresh in Apply, so setting it on a delta discards
        /// the merged state.
        /// </summary>
        public string Identifier { get; set; }
        public bool? CaptionsEnabled { get; set; }
        public bool? ExpectsTimedMetadata { get; set; }
        public bool? HasValidCaptionOptions { get; set; }
        public bool? ImageDataIsPlaceholder { get; set; }
        public byte[] ImageData { get; set; }
        public byte[] RawTimedMetadata { get; set; }
        public double? PlaybackRate { get; set; }
        public int? PlaybackState { get; set; }
        public string PlayerIdentifier { get; set; }
        public NowPlayingMetadata Metadata { get; set; }

        public NowPlayingInfo()
        {
            // Metadata starts non-null so MergeFrom can call into it without a check.
            Metadata = new NowPlayingMetadata();
        }

        /// <summary>
        /// Merges non-null fields of incoming delta onto this instance, leaving null fields unchanged.
        /// </summary>
        public void MergeFrom(NowPlayingInfo incoming)
        {
            // Null means absent, so a delta can never clear a field back to null; only a full
            // refresh can.
            Identifier            = incoming.Identifier            ?? Identifier;
            CaptionsEnabled       = incoming.CaptionsEnabled       ?? CaptionsEnabled;
            ExpectsTimedMetadata  = incoming.ExpectsTimedMetadata  ?? ExpectsTimedMetadata;
            HasValidCaptionOptions = incoming.HasValidCaptionOptions ?? HasValidCaptionOptions;
            ImageDataIsPlaceholder = incoming.ImageDataIsPlaceholder ?? ImageDataIsPlaceholder;
            ImageData             = incoming.ImageData             ?? ImageData;
            RawTimedMetadata      = incoming.RawTimedMetadata      ?? RawTimedMetadata;
            PlaybackRate          = incoming.PlaybackRate          ?? PlaybackRate;
            PlaybackState         = incoming.PlaybackState         ?? PlaybackState;
            PlayerIdentifier      = incoming.PlayerIdentifier      ?? PlayerIdentifier;
            // This throws if incoming.Metadata was set to null, since NowPlayingMetadata.MergeFrom
            // reads its argument directly.
            Metadata.MergeFrom(incoming.Metadata);
        }

        /// <summary>
        /// Multi-line debug text, with the nested metadata indented beneath its key.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine($"  identifier: {ValueFormatter.FormatString(Identifier)}");
            sb.AppendLine($"  captionsEnabled: {ValueFormatter.FormatNullableBool(CaptionsEnabled)}");
            sb.AppendLine($"  expectsTimedMetadata: {ValueFormatter.FormatNullableBool(ExpectsTimedMetadata)}");
            sb.AppendLine($"  hasValidCaptionOptions: {ValueFormatter.FormatNullableBool(HasValidCaptionOptions)}");
            sb.AppendLine($"  imageDataIsPlaceholder: {ValueFormatter.FormatNullableBool(ImageDataIsPlaceholder)}");
            sb.AppendLine($"  imageData: {ValueFormatter.FormatBytes(ImageData)}");
            sb.AppendLine($"  rawTimedMetadata: {ValueFormatter.FormatBytes(RawTimedMetadata)}");
            sb.AppendLine($"  playbackRate: {ValueFormatter.FormatNullableDouble(PlaybackRate)}");
            sb.AppendLine($"  playbackState: {ValueFormatter.FormatNullableInt(PlaybackState)}");
            sb.AppendLine($"  status: {Status}");
            sb.AppendLine($"  playerIdentifier: {ValueFormatter.FormatString(PlayerIdentifier)}");
            sb.AppendLine($"  metadata: {ValueFormatter.Indent(Metadata.ToString())}");
            sb.Append('}');
            return sb.ToString();
        }
    }
}
