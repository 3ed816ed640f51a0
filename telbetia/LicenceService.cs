/*
 * Tracks whether a product licence is valid by delegating to the shared LicenceManager instance
 * and passing its state on to one change handler. The constructor sets the manager's static
 * settings and subscribes to its state-change and limit-exceeded events. It then computes the
 * initial validity from the call count against the licence count. Dispose removes those
 * subscriptions and resets the count. ApplyOfflineKey builds an expected key from an MD5 hash and
 * compares it with the entered one. Only changes of validity, made through SetValid, raise the
 * handler.
 */
using System;
using Crestron.SimplSharp.Cryptography;

namespace telbetia
{

	sealed class LicenceService : IDisposable 
	{

		private bool _valid;

		private EventHandler<StateChangedEventArgs> _licenseStateChanged;

		private int _daysUsed;

	    /// <summary>
	    /// Builder values map in order onto clientKey, productId, signingKey, limitEnabled and
	    /// trialEnabled.
	    /// </summary>
	    public LicenceService(LicenceBuilder config) : this(config.GetName(), config.GetHost(), config.GetToken(), config.IsEnabled(), config.IsPaired())
		{
		}

		public LicenceService(string clientKey, string productId, string signingKey, bool limitEnabled, bool trialEnabled)
		{
			// The settings are applied before subscribing and before the initial validity check
			// reads the manager.
			LicenceManager.SetClientKey(clientKey);
			LicenceManager.SetProductId(productId);
			LicenceManager.SetSigningKey(signingKey);
			LicenceManager.SetLimitEnabled(limitEnabled);
			LicenceManager.TrialEnabled = trialEnabled;
			LicenceManager ins = LicenceManager.Instance();
			ins.SetStateChanged((EventHandler<StateChangedEventArgs>)Delegate.Combine(ins.GetStateChanged(), new EventHandler<StateChangedEventArgs>(OnLicenceStateChanged)));
			LicenceManager ins2 = LicenceManager.Instance();
			ins2.SetLimitExceeded((EventHandler)Delegate.Combine(ins2.GetLimitExceeded(), new EventHandler(OnLimitExceeded)));
			// The value returned by IncrementCallCount must not exceed GetLicenceCount, and the
			// manager must report licensed. No change handler can be set yet, so this first
			// SetValid raises nothing.
			SetValid(LicenceManager.Instance().IncrementCallCount() <= LicenceManager.Instance().GetLicenceCount() && LicenceManager.Instance().IsLicenced());
		}

		public EventHandler<StateChangedEventArgs> GetChangeHandler()
		{
			return _licenseStateChanged;
		}

		public void SetChangeHandler(EventHandler<StateChangedEventArgs> value)
		{
			_licenseStateChanged = value;
		}

		public bool IsLicensed()
		{
			return _valid;
		}

		private void SetValid(bool valid)
		{
			// Repeating the same value raises nothing, so subscribers see only transitions.
			if (_valid != valid)
			{
				_valid = valid;
				RaiseStateChanged();
			}
		}

		public bool IsUsable()
		{
			// Counts as locally valid only when licensed and the manager reports neither revoked
			// nor expired.
			bool flag = IsLicensed() && LicenceManager.Instance().GetLicenceStatus() != LicenceStatus.LicenceRevoked && LicenceManager.Instance().GetLicenceStatus() != LicenceStatus.LicenceExpired;
			// Usable if the manager reports Valid, a trial is active, or the local check above
			// passes.
			bool isValid = LicenceManager.Instance().GetLicenceStatus() == LicenceStatus.Valid || IsInTrial() || flag;

			if (LicenceManager.IsLimitEnabled())
			{
				// With the limit enabled, the days used must also not exceed the licence count.
				return isValid && GetDaysUsed() <= LicenceManager.Instance().GetLicenceCount();
			}
			return isValid;
		}

		public void RaiseStateChanged()
		{
			if (GetChangeHandler() != null)
			{
				StateChangedEventArgs args = new StateChangedEventArgs();
				args.SetFirstFlag(IsUsable());
				args.SetSecondFlag(LicenceManager.Instance().IsTrialActive());
				// The index field carries the licence count, which GetDaysRemaining returns.
				args.SetIndex(GetDaysRemaining());
				args.SetTarget(GetLicenceType());
				GetChangeHandler()(this, args);
			}
		}

		private void OnLicenceStateChanged(object sender, StateChangedEventArgs args)
		{
			RaiseStateChanged();
		}

		public bool IsInTrial()
		{
			return LicenceManager.Instance().IsTrialActive();
		}

		public LicenceStatus GetLicenceType()
		{
			return LicenceManager.Instance().GetLicenceStatus();
		}

		public int GetDaysRemaining()
		{
			return LicenceManager.Instance().GetLicenceCount();
		}

        // Applies an offline key by comparing it against the key derived from the client key, MAC address and signing key.
        public void ApplyOfflineKey(string csv)
		{
			if (String.IsNullOrEmpty(csv)) {
				return;
			}

			// Stored status is refreshed first, and an already Valid licence returns without
			// checking the key.
			LicenceManager.Instance().ApplyStoredStatus(null);
			if (LicenceManager.Instance().GetLicenceStatus() == LicenceStatus.Valid) {
				return;
			}

			if (LicenceManager.Instance().GetLicenceStatus() == LicenceStatus.LicenceRevoked)
			{
				Logger.f(LicenceManager.GetProductId(), "ApplyOfflineKey", "Offline key verification failed - Licence is revoked", new object[0]);
				return;
			}

			// The entered key is normalised before the comparison.
			csv = LicenceManager.NormaliseMacAddress(csv);
			MD5 md = MD5.Create();
			// Client and signing keys are lowercased and trimmed; the MAC address is only
			// lowercased.
			string keycsv = string.Format("{0}{1}{2}",
				LicenceManager.GetClientKey().ToLower().Trim(),
				LicenceManager.Instance().GetMacAddress().ToLower(),
				LicenceManager.GetSigningKey().ToLower().Trim());
			byte[] w = System.Text.Encoding.ASCII.GetBytes(keycsv);
			byte[] hash = md.ComputeHash(w);
			char[] cs = { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };
			string a = string.Empty;
			// Each of the 16 hash bytes yields two characters, the high nibble on even i and the
			// low nibble on odd i, each used as an index into cs. For example, byte 0x3A gives
			// cs[3] then cs[10].
			for (int i = 0; i < 32; i++)
			{

				a = ((i % 2 != 0) ? string.Concat(a, cs[hash[i / 2] & 0xF]) : string.Concat(a, cs[(hash[i / 2] >> 4) & 0xF]));
			}

			// Ordinal, case-sensitive equality on the 32-character string.
			if (a == csv)
			{
				Logger.L(LicenceManager.GetProductId(), "ApplyOfflineKey", "Offline key applied successfully!", new object[0]);
				if (LicenceManager.Instance().IsTrialActive())
				{
					Logger.L(LicenceManager.GetProductId(), "TrialState", "Elevating from trial state to valid offline key.", new object[0]);
					// A matching key ends any active trial before validity is set.
					LicenceManager.Instance().StopTrial();
				}
				SetValid(true);
				LicenceManager.Instance().RecordOfflineKey(csv);
				return;
			}
			Logger.L(LicenceManager.GetProductId(), "ApplyOfflineKey", "Invalid offline key entered [{0}] for MAC Address : {1}", new object[] { csv, LicenceManager.Instance().GetMacAddress() });
			// On a mismatch, a trial starts if needed and validity drops to false.
			LicenceManager.Instance().StartTrialIfNeeded();
			SetValid(false);
		}

		public int GetDaysUsed()
		{
			return _daysUsed;
		}

		private void SetDaysUsed(int value)
		{
			_daysUsed = value;
		}

		private void OnLimitExceeded(object sender, EventArgs args)
		{
			// Runs the constructor's check again, so each limit-exceeded event increments the call
			// count again.
			SetValid(LicenceManager.Instance().IncrementCallCount() <= LicenceManager.Instance().GetLicenceCount() && LicenceManager.Instance().IsLicenced());
		}

		public void Dispose()
		{
			LicenceManager ins = LicenceManager.Instance();
			// Removal with a new delegate instance works because delegates compare equal by target
			// and method.
			ins.SetStateChanged((EventHandler<StateChangedEventArgs>)Delegate.Remove(ins.GetStateChanged(), new EventHandler<StateChangedEventArgs>(OnLicenceStateChanged)));
			LicenceManager ins2 = LicenceManager.Instance();
			ins2.SetLimitExceeded((EventHandler)Delegate.Remove(ins2.GetLimitExceeded(), new EventHandler(OnLimitExceeded)));
			// Resets the call count after unsubscribing, the counterpart of the constructor's
			// increment.
			LicenceManager.Instance().ResetCallCount();
		}
		
	}
}
