/*
 * Binds a cache quota, stored in bytes through the supplied getter and setter, to editable
 * gigabyte text and two switches. The constructor reads the current byte value into CacheQuotaText
 * and turns UseQuota on when that value is nonzero. Each edit to the text is saved at once through
 * SaveCacheQuota. Changes to IsApplicable or UseQuota either save the text value, when both are
 * true, or write 0 through the setter. A saved quota between 0 and 2 GB is raised to 2 GB.
 */
using System;
using Velvarel.Node.Application;

namespace Velvarel.Node.Configuration
{
    public class QuotaViewModel : ViewModelBase
    {
        #region Constants

        public const string CacheQuotaTextPropertyName = "CacheQuotaText";
        public const string IsApplicablePropertyName = "IsApplicable";
        public const string UseQuotaPropertyName = "UseQuota";

        /// <summary>
        /// Smallest nonzero quota in gigabytes; SaveCacheQuota raises any smaller positive value to
        /// this.
        /// </summary>
        private const double MinQuotaValue = 2.0;
        /// <summary>
        /// 2^30 bytes, used both to show the stored byte count in gigabytes and to turn typed
        /// gigabytes back into bytes.
        /// </summary>
        private const double BytesPerGigabyte = 1073741824.0;

        #endregion

        private Func<ulong> getter;
        private Action<ulong> setter;
        private string cacheQuotaText;
        private bool isApplicable;
        private bool useQuota;

        public QuotaViewModel(Func<ulong> getter, Action<ulong> setter)
        {
            if (getter == null)
            {
                throw new ArgumentNullException("getter");
            }
            if (setter == null)
            {
                throw new ArgumentNullException("setter");
            }

            this.getter = getter;
            this.setter = setter;

            // Assigning through the property also runs SaveCacheQuota, so construction writes the
            // displayed value back through the setter.
            CacheQuotaText = Application.ViewModelUtils.GetDatasizeValueDisplay(this.getter() / BytesPerGigabyte);
            UseQuota = (getter() == 0UL ) ? false : true;  //Not using quota if current value is 0
        }

        #region Properties

        public bool IsApplicable
        {
            get
            {
                return isApplicable;
            }
            set
            {
                if (value != isApplicable)
                {
                    isApplicable = value;
                    OnPropertyChanged(IsApplicablePropertyName);

                    UpdateQuotaValueForCurrentApplicability();
                }
            }
        }

        public bool UseQuota
        {
            get
            {
                return useQuota;
            }
            set
            {
                if (value != useQuota)
                {
                    useQuota = value;

                    OnPropertyChanged(UseQuotaPropertyName);

                    UpdateQuotaValueForCurrentApplicability();
                }
            }
        }

        public string CacheQuotaText
        {
            get
            {
                return cacheQuotaText;
            }
            set
            {
                if (value != cacheQuotaText)
                {
                    cacheQuotaText = value;
                    OnPropertyChanged(CacheQuotaTextPropertyName);

                    SaveCacheQuota();
                }
            }
        }

        #endregion

        private void UpdateQuotaValueForCurrentApplicability()
        {
            if (IsApplicable && UseQuota)
            {
                SaveCacheQuota();
            }
            else
            {
                // Zero is the value the constructor treats as no quota in use.
                setter(0UL);
            }
        }

        private void SaveCacheQuota()
        {
            double cacheQuota = ViewModelUtils.ConvertDatasizeText(CacheQuotaText);
            // Example: text that parses to 1.5 is saved as 2.0, which is 2147483648 bytes; 0 stays
            // 0.
            if (cacheQuota > 0.0 && cacheQuota < MinQuotaValue)
            {
                cacheQuota = MinQuotaValue;
            }

            setter((ulong)(cacheQuota * BytesPerGigabyte));
        }
    }
}
