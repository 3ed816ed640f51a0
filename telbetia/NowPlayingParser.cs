using System;
using System.Linq;

using Zenvatix.Protocol.CompanionLink;

namespace telbetia
{
    internal static class NowPlayingParser
    {
        public static NowPlayingInfo ParseNowPlaying(PlistDocument document)
        {
            var root = document["$top"] as PlistDictionary;
            var objects = document["$objects"] as PlistArray;

            // This parser only works for list positions - basically
            // the root object on down must be Dictionaries and
            // referenced via id:X indirect references

            if (root == null || objects == null)
                throw new Exception("Not a now-playing plist");

            var info = new NowPlayingInfo();
            var item = ResolveReference(root["root"], objects) as PlistDictionary;

            if (item == null)
                return info;

            info.Identifier = ResolveString(item, "identifier", objects);
            info.CaptionsEnabled = ResolveBool(item, "captionsEnabled", objects);
            info.ExpectsTimedMetadata = ResolveBool(item, "expectsTimedMetadata", objects);
            info.HasValidCaptionOptions = ResolveBool(item, "hasValidCaptionOptions", objects);
            info.ImageDataIsPlaceholder = ResolveBool(item, "imageDataIsPlaceholder", objects);
            info.ImageData = ResolveData(item, "imageData", objects);
            info.RawTimedMetadata = ResolveData(item, "rawTimedMetadata", objects);
            info.PlaybackRate = ResolveDouble(item, "playbackRate", objects);
            info.PlaybackState = ResolveInt(item, "playbackState", objects);
            info.PlayerIdentifier = ResolveString(item, "playerIdentifier", objects);

            var metaInfo = ResolveReference(item["metadata"], objects) as PlistDictionary;

            if (metaInfo != null)
            {
                var metadata = info.Metadata;
                metadata.AudioLanguage = ResolveString(metaInfo, "audioLanguage", objects);
                metadata.BundleId = ResolveString(metaInfo, "bundleID", objects);
                metadata.CanonicalId = ResolveString(metaInfo, "canonicalID", objects);
                metadata.CurrentlyPlayingSongId = ResolveString(metaInfo, "currentlyPlayingSongID", objects);
                metadata.Duration = ResolveDouble(metaInfo, "duration", objects);
                metadata.EpisodeNumber = ResolveInt(metaInfo, "episodeNumber", objects);
                metadata.EpisodeTitle = ResolveString(metaInfo, "episodeTitle", objects);
                metadata.ExtendedDescription = ResolveString(metaInfo, "extendedDescription", objects);
                metadata.Genre = ResolveString(metaInfo, "genre", objects);
                metadata.ImageUrlTemplate = ResolveString(metaInfo, "imageURLTemplate", objects);
                metadata.IsAppleOriginal = ResolveBool(metaInfo, "isAppleOriginal", objects);
                metadata.ITunesStoreIdentifier = ResolveString(metaInfo, "iTunesStoreIdentifier", objects);
                metadata.Kind = ResolveInt(metaInfo, "kind", objects);
                metadata.MainContentStartTime = ResolveDouble(metaInfo, "mainContentStartTime", objects);
                metadata.ProductPageUrl = ResolveString(metaInfo, "productPageURL", objects);
                metadata.ProgramId = ResolveString(metaInfo, "programID", objects);
                metadata.RatingDescription = ResolveString(metaInfo, "ratingDescription", objects);
                metadata.ReleaseDate = ResolveString(metaInfo, "releaseDate", objects);
                metadata.RottenTomatoesReview = ResolveString(metaInfo, "rottenTomatoesReview", objects);
                metadata.SeasonNumber = ResolveInt(metaInfo, "seasonNumber", objects);
                metadata.ShowId = ResolveString(metaInfo, "showID", objects);
                metadata.ShowProductPageUrl = ResolveString(metaInfo, "showProductPageURL", objects);
                metadata.TimeOffset = ResolveDouble(metaInfo, "timeOffset", objects);
                metadata.Timestamp = ResolveDouble(metaInfo, "timestamp", objects);
                metadata.Title = ResolveString(metaInfo, "title", objects);
            }

            return info;
        }

        private static PlistNode ResolveReference(PlistNode info, PlistArray objects)
        {
            UidValue uid = info as UidValue;

            if (uid == null)
                return info;

            int offset = uid.GetValue();

            if (offset < 0 || offset >= objects.Count())
                return null;

            return objects[offset];
        }

        private static bool IsNullReference(PlistNode value)
        {
            var text = value as ValueNode<string>;
            return text != null && text.GetValue() == "$null";
        }

        private static string ResolveString(PlistDictionary info, string key, PlistArray objects)
        {
            var result = ResolveReference(info[key], objects);

            if (IsNullReference(result))
                return null;

            var text = result as ValueNode<string>;

            if (text == null)
                return null;

            return text.GetValue();
        }

        private static bool? ResolveBool(PlistDictionary info, string key, PlistArray objects)
        {
            var result = ResolveReference(info[key], objects);

            if (IsNullReference(result))
                return null;

            var flag = result as ValueNode<bool>;

            if (flag == null)
                return null;

            return flag.GetValue();
        }

        private static int? ResolveInt(PlistDictionary info, string key, PlistArray objects)
        {
            var result = ResolveReference(info[key], objects);

            if (IsNullReference(result))
                return null;

            var parsed = result as ValueNode<int>;
            if (parsed != null) return parsed.GetValue();

            var dParsed = result as ValueNode<double>;
            if (dParsed == null) return null;

            return (int)dParsed.GetValue();
        }

        private static double? ResolveDouble(PlistDictionary info, string key, PlistArray objects)
        {
            var result = ResolveReference(info[key], objects);

            if (IsNullReference(result))
                return null;

            var dParsed = result as ValueNode<double>;
            if (dParsed != null) return dParsed.GetValue();

            var parsed = result as ValueNode<int>;
            if (parsed == null) return null;

            return parsed.GetValue();
        }

        private static byte[] ResolveData(PlistDictionary info, string key, PlistArray objects)
        {
            var result = ResolveReference(info[key], objects);

            if (IsNullReference(result))
                return null;

            var blob = result as ByteBuffer;

            if (blob == null)
                return null;

            return blob.GetData();
        }
    }
}
