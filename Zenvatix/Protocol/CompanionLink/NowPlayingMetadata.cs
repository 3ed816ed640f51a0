/*
 * Holds the metadata part of a now-playing state and lets a delta be folded into it field by
 * field. NowPlayingInfo owns one instance, creates it in its constructor, and calls MergeFrom on
 * it as the last step of its own merge, so metadata follows the same null-means-absent rule as the
 * outer object. ToString renders every property as one line, which NowPlayingInfo.ToString embeds
 * under its metadata key.
 */
using System.Text;
using telbetia;

namespace Zenvatix.Protocol.CompanionLink
{
	/// <summary>
	/// Every property is a reference type or a nullable value, so null can stand for a field that a
	/// delta did not carry; an empty instance, such as the one NowPlayingInfo's constructor builds,
	/// merges in as a no-op.
	/// </summary>
	public class NowPlayingMetadata
	{
		public string AudioLanguage { get; set; }
		public string BundleId { get; set; }
		public string CanonicalId { get; set; }
		public string CurrentlyPlayingSongId { get; set; }
		/// <summary>
		/// Nullable so that a delta can send 0 and have it applied: a Duration of 0 in the delta
		/// replaces 120, while a delta without Duration leaves 120 in place.
		/// </summary>
		public double? Duration { get; set; }
		public int? EpisodeNumber { get; set; }
		public string EpisodeTitle { get; set; }
		public string ExtendedDescription { get; set; }
		public string Genre { get; set; }
		public string ImageUrlTemplate { get; set; }
		public bool? IsAppleOriginal { get; set; }
		public string ITunesStoreIdentifier { get; set; }
		public int? Kind { get; set; }
		public double? MainContentStartTime { get; set; }
		public string ProductPageUrl { get; set; }
		public string ProgramId { get; set; }
		public string RatingDescription { get; set; }
		public string ReleaseDate { get; set; }
		public string RottenTomatoesReview { get; set; }
		public int? SeasonNumber { get; set; }
		public string ShowId { get; set; }
		public string ShowProductPageUrl { get; set; }
		public double? TimeOffset { get; set; }
		public double? Timestamp { get; set; }
		public string Title { get; set; }

		/// <summary>
		/// Copies each non-null property of the delta over the same property here and keeps the
		/// current value where the delta holds null. For example, current Title "A" and Duration
		/// 120 with incoming Title null and Duration 95 give Title "A" and Duration 95. A merge can
		/// therefore never clear a field back to null; that happens only when NowPlayingInfo.Apply
		/// returns the incoming object whole, because it carries an Identifier or is a stop. A null
		/// incoming throws, because its members are read without a check.
		/// </summary>
		public void MergeFrom(NowPlayingMetadata incoming)
		{
			AudioLanguage           = incoming.AudioLanguage           ?? AudioLanguage;
			BundleId                = incoming.BundleId                ?? BundleId;
			CanonicalId             = incoming.CanonicalId             ?? CanonicalId;
			CurrentlyPlayingSongId  = incoming.CurrentlyPlayingSongId  ?? CurrentlyPlayingSongId;
			Duration                = incoming.Duration                ?? Duration;
			EpisodeNumber           = incoming.EpisodeNumber           ?? EpisodeNumber;
			EpisodeTitle            = incoming.EpisodeTitle            ?? EpisodeTitle;
			ExtendedDescription     = incoming.ExtendedDescription     ?? ExtendedDescription;
			Genre                   = incoming.Genre                   ?? Genre;
			ImageUrlTemplate        = incoming.ImageUrlTemplate        ?? ImageUrlTemplate;
			IsAppleOriginal         = incoming.IsAppleOriginal         ?? IsAppleOriginal;
			ITunesStoreIdentifier   = incoming.ITunesStoreIdentifier   ?? ITunesStoreIdentifier;
			Kind                    = incoming.Kind                    ?? Kind;
			MainContentStartTime    = incoming.MainContentStartTime    ?? MainContentStartTime;
			ProductPageUrl          = incoming.ProductPageUrl          ?? ProductPageUrl;
			ProgramId               = incoming.ProgramId               ?? ProgramId;
			RatingDescription       = incoming.RatingDescription       ?? RatingDescription;
			ReleaseDate             = incoming.ReleaseDate             ?? ReleaseDate;
			RottenTomatoesReview    = incoming.RottenTomatoesReview    ?? RottenTomatoesReview;
			SeasonNumber            = incoming.SeasonNumber            ?? SeasonNumber;
			ShowId                  = incoming.ShowId                  ?? ShowId;
			ShowProductPageUrl      = incoming.ShowProductPageUrl      ?? ShowProductPageUrl;
			TimeOffset              = incoming.TimeOffset              ?? TimeOffset;
			Timestamp               = incoming.Timestamp               ?? Timestamp;
			Title                   = incoming.Title                   ?? Title;
		}

		/// <summary>
		/// Builds a brace-wrapped block with one "key: value" line per property in declaration
		/// order. Keys are camelCase, with ID and URL kept in capitals. The closing brace has no
		/// trailing newline, so the caller can indent the block and embed it.
		/// </summary>
		public override string ToString()
        {
			var sb = new System.Text.StringBuilder();
			sb.AppendLine("{");
			sb.AppendLine($"  audioLanguage: {ValueFormatter.FormatString(AudioLanguage)}");
			sb.AppendLine($"  bundleID: {ValueFormatter.FormatString(BundleId)}");
			sb.AppendLine($"  canonicalID: {ValueFormatter.FormatString(CanonicalId)}");
			sb.AppendLine($"  currentlyPlayingSongID: {ValueFormatter.FormatString(CurrentlyPlayingSongId)}");
			sb.AppendLine($"  duration: {ValueFormatter.FormatNullableDouble(Duration)}");
			sb.AppendLine($"  episodeNumber: {ValueFormatter.FormatNullableInt(EpisodeNumber)}");
			sb.AppendLine($"  episodeTitle: {ValueFormatter.FormatString(EpisodeTitle)}");
			sb.AppendLine($"  extendedDescription: {ValueFormatter.FormatString(ExtendedDescription)}");
			sb.AppendLine($"  genre: {ValueFormatter.FormatString(Genre)}");
			sb.AppendLine($"  imageURLTemplate: {ValueFormatter.FormatString(ImageUrlTemplate)}");
			sb.AppendLine($"  isAppleOriginal: {ValueFormatter.FormatNullableBool(IsAppleOriginal)}");
			sb.AppendLine($"  iTunesStoreIdentifier: {ValueFormatter.FormatString(ITunesStoreIdentifier)}");
			sb.AppendLine($"  kind: {ValueFormatter.FormatNullableInt(Kind)}");
			sb.AppendLine($"  mainContentStartTime: {ValueFormatter.FormatNullableDouble(MainContentStartTime)}");
			sb.AppendLine($"  productPageURL: {ValueFormatter.FormatString(ProductPageUrl)}");
			sb.AppendLine($"  programID: {ValueFormatter.FormatString(ProgramId)}");
			sb.AppendLine($"  ratingDescription: {ValueFormatter.FormatString(RatingDescription)}");
			sb.AppendLine($"  releaseDate: {ValueFormatter.FormatString(ReleaseDate)}");
			sb.AppendLine($"  rottenTomatoesReview: {ValueFormatter.FormatString(RottenTomatoesReview)}");
			sb.AppendLine($"  seasonNumber: {ValueFormatter.FormatNullableInt(SeasonNumber)}");
			sb.AppendLine($"  showID: {ValueFormatter.FormatString(ShowId)}");
			sb.AppendLine($"  showProductPageURL: {ValueFormatter.FormatString(ShowProductPageUrl)}");
			sb.AppendLine($"  timeOffset: {ValueFormatter.FormatNullableDouble(TimeOffset)}");
			sb.AppendLine($"  timestamp: {ValueFormatter.FormatNullableDouble(Timestamp)}");
			sb.AppendLine($"  title: {ValueFormatter.FormatString(Title)}");
			sb.Append('}');
			return sb.ToString();
		}
	}	
}
