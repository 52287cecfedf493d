// Stand-in for the outside licensing library's TurboActivate class: a licence server that always
// refuses. Nothing is ever activated or genuine, no trial is left, and every product key is
// rejected. It makes no key and lets nothing pass the licence check.
namespace Licencing
{
    public class TurboActivate
    {
        /// <summary>
        /// Keeps the version GUID; never throws, so LicenceManager always has an instance.
        /// </summary>
        public TurboActivate(string versionGuid, string productDetails = null)
        {
            VersionGuid = versionGuid;
        }

        public string VersionGuid { get; }

        public bool IsActivated()
        {
            return false;
        }

        public IsGenuineResult IsGenuine(uint days, uint graceDays, bool offlineAllowed, bool showOfflineError)
        {
            return IsGenuineResult.NotGenuine;
        }

        /// <summary>
        /// There is never trial time left.
        /// </summary>
        public void UseTrial(TA_Flags flags)
        {
            throw new TrialExpiredException();
        }

        public uint TrialDaysRemaining(TA_Flags flags)
        {
            return 0;
        }

        /// <summary>
        /// Every key is rejected and none is saved.
        /// </summary>
        public bool CheckAndSavePKey(string productKey, TA_Flags flags)
        {
            return false;
        }

        public void Activate()
        {
            throw new InvalidProductKeyException();
        }

        public void Deactivate(bool eraseProductKey)
        {
            throw new NotActivatedException();
        }

        public string GetFeatureValue(string name)
        {
            throw new NotActivatedException();
        }

        public string GetPKey()
        {
            throw new NotActivatedException();
        }
    }
}
