using System;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Holds the app on its onboarding page until the library has its first game. The lock starts
    /// closed until onboarding has been completed once (SettingsService keeps that per account);
    /// the first PC game or ROM releases it for good. LockStateChanged is raised only on a change,
    /// on the caller's thread.
    /// </summary>
    public sealed class OnboardingLockService
    {
        private readonly object _lock = new object();
        private bool _isLocked;

        public event EventHandler? LockStateChanged;

        public OnboardingLockService()
        {
            _isLocked = !SettingsService.GetOnboardingCompleted();
        }

        public bool IsLocked
        {
            get { lock (_lock) return _isLocked; }
        }

        /// <summary>Re-checks the lock against the live library: any PC game or ROM completes onboarding.</summary>
        public void Reevaluate(int libraryGameCount, int romCount)
        {
            if (libraryGameCount > 0 || romCount > 0) CompleteOnboarding();
        }

        /// <summary>Marks onboarding completed and releases the lock; later calls change nothing.</summary>
        public void CompleteOnboarding()
        {
            lock (_lock)
            {
                if (!_isLocked) return;
                _isLocked = false;
            }
            try { SettingsService.SetOnboardingCompleted(true); } catch { }
            LockStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
