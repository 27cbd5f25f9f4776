namespace Velvarel.Node.Configuration
{
	using System;
	using System.Globalization;
	using Velvarel.Node.Application;
	using Velvarel.Node.Configuration.Properties;

    /// <summary>
    /// View model for Manage Bandwidth and Contribution wizard page
    /// </summary>
    public class BandwidthPageViewModel : ConfigPageViewModel
    {
        public const string UploadBusinessHoursTickPropertyName = "UploadBusinessHoursTick";
        public const string UploadBusinessHoursDisplayPropertyName = "UploadBusinessHoursDisplay";
        public const string UploadBusinessHoursPercentDisplayPropertyName = "UploadBusinessHoursPercentDisplay";

        public const string UploadOffHoursTickPropertyName = "UploadOffHoursTick";
        public const string UploadOffHoursDisplayPropertyName = "UploadOffHoursDisplay";
        public const string UploadOffHoursPercentDisplayPropertyName = "UploadOffHoursPercentDisplay";

        public const string DownloadBusinessHoursTickPropertyName = "DownloadBusinessHoursTick";
        public const string DownloadBusinessHoursDisplayPropertyName = "DownloadBusinessHoursDisplay";
        public const string DownloadBusinessHoursPercentDisplayPropertyName = "DownloadBusinessHoursPercentDisplay";

        public const string DownloadOffHoursTickPropertyName = "DownloadOffHoursTick";
        public const string DownloadOffHoursDisplayPropertyName = "DownloadOffHoursDisplay";
        public const string DownloadOffHoursPercentDisplayPropertyName = "DownloadOffHoursPercentDisplay";

        public const string BusinessHoursStartPropertyName = "BusinessHoursStart";
        public const string BusinessHoursEndPropertyName = "BusinessHoursEnd";

        public const string IsSyncDesiredPropertyName = "IsSyncDesired";
        public const string IsStorageDesiredPropertyName = "IsStorageDesired";
        public const string IsSymmetricDesiredPropertyName = "IsSymmetricDesired";

        public const string SeedingTimeLabelPropertyName = "SeedingTimeLabel";
        public const string SeedingTimeRangePropertyName = "SeedingTimeRange";
        public const string RateOfChangeMaxPropertyName = "RateOfChangeMax";
        public const string ContributionValuesTextPropertyName = "ContributionValuesText";

        public const string PledgeIntervalPropertyName = "PledgeInterval";
        public const string PledgeTickPropertyName = "PledgeTick";
        public const string PledgeTickMaxPropertyName = "PledgeTickMax";
        public const string PledgeTickMinPropertyName = "PledgeTickMin";
        public const string PledgeValuePropertyName = "PledgeValue";
        public const string PledgeValueTextPropertyName = "PledgeValueText";

        public const string IsDataSetSizeOverQuotaPropertyName = "IsDataSetSizeOverQuota";

        /// <summary>
        /// The value of one tick on the slider in percent.
        /// </summary>
        public const double TickPercentage = 2.5;

        private int uploadBusinessHoursTick;
        private int uploadOffHoursTick;
        private int downloadBusinessHoursTick;
        private int downloadOffHoursTick;

        private int pledgeInterval;
        private int pledgeTick;
        private int pledgeTickMax;
        private int pledgeTickMin;

        /// <summary>
        /// Set on the first activation and never cleared. It stops later pledge defaults from
        /// overriding what the user saw.
        /// </summary>
        bool isPageViewed;
        /// <summary>
        /// True only between OnActivated and OnNavigatingAway. While true, quota changes from the
        /// model do not move the slider.
        /// </summary>
        bool isPageCurrent;
        private bool isDataSetSizeOverQuota;

        /// <summary>
        /// Initializes a new instance of the <see cref="BandwidthPageViewModel"/> class.
        /// </summary>
        /// <param name="model">An IMachineConfigModel object</param>
        public BandwidthPageViewModel(IMachineConfigModel model, IResourceConstraintAnalyzerService resourceConstraintService = null)
            : base(model)
        {
            this.DisplayName = Resources.BandwidthPageName;

            this.DataSetSizeExceedsFreeQuotaMessage = Resources.DataSetSizeExceedsFreeQuotaMessage;

            IntroInfo = new InfoBubbleViewModel()
            {
                InfoType = InfoBubbleViewModel.InfoBubbleType.Help,
                Message = Resources.BandwidthPageIntroMoreInfo
            };

            ResourceEvaluationsMoreInfo = new InfoBubbleViewModel()
            {
                InfoType = InfoBubbleViewModel.InfoBubbleType.Help,
                Message = Resources.BandwidthPageResourceEvaluationsMoreInfo
            };

            // Set before the model events are hooked, because every handler ends in analysis that
            // reads this service.
            this.ResourceConstraintAnalyzerService = resourceConstraintService;

            SeedingTimeEvaluationBubble = new Application.InfoBubbleViewModel() { IsApplicable = true };
            RateOfChangeMaxEvaluationBubble = new Application.InfoBubbleViewModel() { IsApplicable = true };
            ContributionMaxEvaluationBubble = new Application.InfoBubbleViewModel() { IsApplicable = true };

            // Hooked before the initial ticks are set. Each tick setter raises
            // BandwidthThrottleChanged on the model, so every initial tick re-runs the analysis.
            Model.BandwidthThrottleChanged += BandwidthThrottleChanged;
            Model.BandwidthCapacityChanged += BandwidthCapacityChanged;
            Model.BandwidthThrottleScheduleChanged += BandwidthThrottleScheduleChanged;
            Model.DatasetStatsChanged += DatasetStatsChanged;
            Model.SelectedStorageQuotaChanged += ContributionPledgeChanged;
            Model.ContributionFreeSpaceChecked += ContributionFreeSpaceChecked;

            // Leave throttle at max when "use as much as needed" to protect against user accidentally dragging the
            // slider while in that mode
            if (!Model.IsExistingConfig)
            {
                // New configuration defaults: upload 20 ticks (50 percent), download 8 ticks (20
                // percent). Off hours sit at the maximum tick, which means as needed and is stored
                // as a 0 throttle.
                UploadBusinessHoursTick = UploadBandwidthBusinessHoursTickDefault;
                UploadOffHoursTick = BandwidthTickMax;
                DownloadBusinessHoursTick = DownloadBandwidthBusinessHoursTickDefault;
                DownloadOffHoursTick = BandwidthTickMax;
            }
            else
            {
                int uploadBusinessHours = Model.NodeSettings.Sync.BusinessHoursBandwidth;
                int downloadBusinessHours = Model.NodeSettings.Sync.BusinessHoursDownloadBandwidth;

                int uploadOffHours = Model.NodeSettings.Sync.OffHoursBandwidth;
                int downloadOffHours = Model.NodeSettings.Sync.OffHoursDownloadBandwidth;

                // Only both directions being 0 counts as as-needed, and one flag drives both. A
                // single 0 still maps to the maximum tick inside GetBandwithTick.
                bool uploadBusinessHoursAsNeeded = uploadBusinessHours == 0 && downloadBusinessHours == 0;
                UploadBusinessHoursTick = GetBandwithTick(uploadBusinessHoursAsNeeded,
                    uploadBusinessHours, Model.NodeSettings.UploadBandwidthCapacity);
                DownloadBusinessHoursTick = GetBandwithTick(uploadBusinessHoursAsNeeded,
                    downloadBusinessHours, Model.NodeSettings.DownloadBandwidthCapacity);

                bool uploadOffHoursAsNeeded = uploadOffHours == 0 && downloadOffHours == 0;
                UploadOffHoursTick = GetBandwithTick(uploadOffHoursAsNeeded,
                    uploadOffHours, Model.NodeSettings.UploadBandwidthCapacity);
                DownloadOffHoursTick = GetBandwithTick(uploadOffHoursAsNeeded,
                    downloadOffHours, Model.NodeSettings.DownloadBandwidthCapacity);
            }

            // Need to initialize pledge slider ticks and evaluate dataset
            EvaluateDatasetBandwidthConstraints();

            EvaluateContext();
        }

        /// <summary>
        /// Gets the service which can analyze constraints on resources so that the dataset can be seeded
        /// or stored in a reasonable period of time.
        /// </summary>
        public IResourceConstraintAnalyzerService ResourceConstraintAnalyzerService
        {
            get;
            private set;
        }

        #region General properties

        /// <summary>
        /// Gets presentation model for the introduction text.
        /// </summary>
        public InfoBubbleViewModel IntroInfo { get; private set; }

        /// <summary>
        /// Gets presentation model for the resource evaluations section text.
        /// </summary>
        public InfoBubbleViewModel ResourceEvaluationsMoreInfo { get; private set; }

        /// <summary>
        /// Gets maximum number of ticks on sliders.
        /// </summary>
        public int BandwidthTickMax
        {
            get
            {
                return 32;
            }
        }

        public int UploadBandwidthBusinessHoursTickDefault
        {
            get
            {
                return 20;
            }
        }

        public int DownloadBandwidthBusinessHoursTickDefault
        {
            get
            {
                return 8;
            }
        }

        /// <summary>
        /// Gets minimum number of ticks on sliders.
        /// </summary>
        public int BandwidthTickMin
        {
            get
            {
                return 1;
            }
        }

        #endregion General properties

        #region Bandwidth throttling

        /// <summary>
        /// Gets or sets the tick associated with the "upload" throttle for the "business hours" setting.
        /// </summary>
        public int UploadBusinessHoursTick
        {
            get
            {
                return uploadBusinessHoursTick;
            }
            set
            {
                if (value != uploadBusinessHoursTick)
                {
                    uploadBusinessHoursTick = value;
                    OnPropertyChanged(UploadBusinessHoursTickPropertyName);
                    UpdateUploadBusinessHoursBandwidth();
                }
            }
        }

        /// <summary>
        /// Gets whether uploading during business hours should use as much bandwidth as needed.
        /// </summary>
        public bool UploadBusinessHoursAsNeeded
        {
            get
            {
                // As needed is exactly the top tick. Any lower tick stores a real throttle.
                return UploadBusinessHoursTick == BandwidthTickMax;
            }
        }

        /// <summary>
        /// Gets bandwidth display for uploading during business hours.
        /// </summary>
        public string UploadBusinessHoursDisplay
        {
            get
            {
                return GetBandwidthDisplay(UploadBusinessHoursAsNeeded, UploadBusinessHoursValue, Model.NodeSettings.UploadBandwidthCapacity);
            }
        }

        /// <summary>
        /// Gets percent of bandwidth used for uploading during business hours.
        /// </summary>
        public string UploadBusinessHoursPercentDisplay
        {
            get
            {
                return GetPercentDisplay(UploadBusinessHoursAsNeeded, UploadBusinessHoursTick);
            }
        }

        /// <summary>
        /// Gets or sets the tick associated with the "upload" throttle for the "off hours" setting.
        /// </summary>
        public int UploadOffHoursTick
        {
            get
            {
                return uploadOffHoursTick;
            }
            set
            {
                if (value != uploadOffHoursTick)
                {
                    uploadOffHoursTick = value;
                    OnPropertyChanged(UploadOffHoursTickPropertyName);
                    UpdateUploadOffHoursBandwidth();
                }
            }
        }

        /// <summary>
        /// Gets whether uploading during off hours should use as much bandwidth as needed.
        /// </summary>
        public bool UploadOffHoursAsNeeded
        {
            get
            {
                return UploadOffHoursTick == BandwidthTickMax;
            }
        }

        /// <summary>
        /// Gets bandwidth display for uploading during off hours.
        /// </summary>
        public string UploadOffHoursDisplay
        {
            get
            {
                return GetBandwidthDisplay(UploadOffHoursAsNeeded, UploadOffHoursValue, Model.NodeSettings.UploadBandwidthCapacity);
            }
        }

        /// <summary>
        /// Gets percent of bandwidth used for uploading during off hours.
        /// </summary>
        public string UploadOffHoursPercentDisplay
        {
            get
            {
                return GetPercentDisplay(UploadOffHoursAsNeeded, UploadOffHoursTick);
            }
        }

        /// <summary>
        /// Gets or sets the tick associated with the "download" throttle for the "business hours" setting.
        /// </summary>
        public int DownloadBusinessHoursTick
        {
            get
            {
                return downloadBusinessHoursTick;
            }
            set
            {
                if (value != downloadBusinessHoursTick)
                {
                    downloadBusinessHoursTick = value;
                    OnPropertyChanged(DownloadBusinessHoursTickPropertyName);
                    UpdateDownloadBusinessHoursBandwidth();
                }
            }
        }

        /// <summary>
        /// Gets whether downloading during business hours should use as much bandwidth as needed.
        /// </summary>
        public bool DownloadBusinessHoursAsNeeded
        {
            get
            {
                return DownloadBusinessHoursTick == BandwidthTickMax;
            }
        }

        /// <summary>
        /// Gets bandwidth display for downloading during business hours.
        /// </summary>
        public string DownloadBusinessHoursDisplay
        {
            get
            {
                return GetBandwidthDisplay(DownloadBusinessHoursAsNeeded, DownloadBusinessHoursValue, Model.NodeSettings.DownloadBandwidthCapacity);
            }
        }

        /// <summary>
        /// Gets percent of bandwidth used for downloading during business hours.
        /// </summary>
        public string DownloadBusinessHoursPercentDisplay
        {
            get
            {
                return GetPercentDisplay(DownloadBusinessHoursAsNeeded, DownloadBusinessHoursTick);
            }
        }

        /// <summary>
        /// Gets or sets the tick associated with the "download" throttle for the "off hours" setting.
        /// </summary>
        public int DownloadOffHoursTick
        {
            get
            {
                return downloadOffHoursTick;
            }
            set
            {
                if (value != downloadOffHoursTick)
                {
                    downloadOffHoursTick = value;
                    OnPropertyChanged(DownloadOffHoursTickPropertyName);
                    UpdateDownloadOffHoursBandwidth();
                }
            }
        }

        /// <summary>
        /// Gets whether downloading during off hours should use as much bandwidth as needed.
        /// </summary>
        public bool DownloadOffHoursAsNeeded
        {
            get
            {
                return DownloadOffHoursTick == BandwidthTickMax;
            }
        }

        /// <summary>
        /// Gets bandwidth display for downloading during off hours.
        /// </summary>
        public string DownloadOffHoursDisplay
        {
            get
            {
                return GetBandwidthDisplay(DownloadOffHoursAsNeeded, DownloadOffHoursValue, Model.NodeSettings.DownloadBandwidthCapacity);
            }
        }

        /// <summary>
        /// Gets percent of bandwidth used for downloading during off hours.
        /// </summary>
        public string DownloadOffHoursPercentDisplay
        {
            get
            {
                return GetPercentDisplay(DownloadOffHoursAsNeeded, DownloadOffHoursTick);
            }
        }

        #endregion Bandwidth throttling

        #region Business hours

        public TimeSpan BusinessHoursStart
        {
            get
            {
                return this.Model.NodeSettings.Sync.BusinessHourStartTime.TimeOfDay;
            }
            set
            {
                // The date is fixed to 1/1/1 so only the time of day is kept. The TimeSpan's days
                // and milliseconds are dropped.
                this.Model.NodeSettings.Sync.BusinessHourStartTime = new DateTime(1, 1, 1, value.Hours, value.Minutes, value.Seconds);

                OnPropertyChanged(BusinessHoursStartPropertyName);
                // Raising the model event re-runs the constraint analysis through
                // BandwidthThrottleScheduleChanged.
                this.Model.OnBandwidthThrottleScheduleChanged();
            }
        }

        public TimeSpan BusinessHoursEnd
        {
            get
            {
                return this.Model.NodeSettings.Sync.BusinessHoursEndTime.TimeOfDay;
            }
            set
            {
                this.Model.NodeSettings.Sync.BusinessHoursEndTime = new DateTime(1, 1, 1, value.Hours, value.Minutes, value.Seconds);

                OnPropertyChanged(BusinessHoursEndPropertyName);
                this.Model.OnBandwidthThrottleScheduleChanged();
            }
        }

        public bool IsSyncDesired
        {
            get
            {
                // Flag tests, because NodeTypesDesired can hold several node types at once.
                return (this.Model.NodeTypesDesired & NodeTypes.Sync) == NodeTypes.Sync;
            }
        }

        public bool IsStorageDesired
        {
            get
            {
                return (this.Model.NodeTypesDesired & NodeTypes.Storage) == NodeTypes.Storage;
            }
        }

        public bool IsSymmetricDesired
        {
            get
            {
                return (this.Model.NodeTypesDesired & NodeTypes.Symmetric) == Application.NodeTypes.Symmetric;
            }
        }

        #endregion Business hours

        #region Dataset size information

        /// <summary>
        /// Gets text to label the seeding time range.
        /// </summary>
        public string SeedingTimeLabel
        {
            get
            {
                // Convert GB to bytes
                long bytes = (long)(Model.DatasetTotalSize * Application.Constants.BytesPerGiB);
                return string.Format(CultureInfo.CurrentCulture, Resources.BandwidthPageSeedingRangeLabel, Application.ViewModelUtils.GetSizeString(bytes));
            }
        }

        /// <summary>
        /// Gets a description of estimated range that the dataaset can be seeded.
        /// </summary>
        public string SeedingTimeRange
        {
            get
            {
                int seedingTimeMin, seedingTimeMax;

                // Reads the analyzer service unchecked. PropertyChanged for this property is only
                // raised when the service is present.
                TimeSpan valueMin = ResourceConstraintAnalyzerService.SeedingTimeMin;

                // Both ends are floored to whole days. 2.9 and 3.2 days show as a range of 2 to 3.
                // 3.1 and 3.9 days both floor to 3 and show as a single value.
                seedingTimeMin = (int)Math.Floor(valueMin.TotalDays);
                seedingTimeMax = (int)Math.Floor(ResourceConstraintAnalyzerService.SeedingTimeMax.TotalDays);

                if (seedingTimeMin != seedingTimeMax)
                {
                    return string.Format(CultureInfo.CurrentCulture, Resources.BandwidthPageSeedingRangeValue, seedingTimeMin, seedingTimeMax);
                }
                else
                {
                    return string.Format(CultureInfo.CurrentCulture, Resources.BandwidthPageSeedingSingleValue, seedingTimeMin);
                }
            }
        }

        /// <summary>
        /// Gets presentation model for bubble to display information such as warnings.
        /// </summary>
        public InfoBubbleViewModel SeedingTimeEvaluationBubble { get; private set; }

        /// <summary>
        /// Gets a description of estimated maximum network bandwidth that can keep up with the rate at which the dataaset may change.
        /// </summary>
        public string RateOfChangeMax
        {
            get
            {
                return Application.ViewModelUtils.GetSizeString(ResourceConstraintAnalyzerService.RateOfChangeMaxBytes);
            }
        }

        /// <summary>
        /// Gets presentation model for bubble to display information such as warnings.
        /// </summary>
        public InfoBubbleViewModel RateOfChangeMaxEvaluationBubble { get; private set; }

        /// <summary>
        /// Gets text to label the contribution potential.
        /// </summary>
        public string ContributionValuesText
        {
            get
            {
                // The maximum contribution is max ticks × GiB per tick. For example, 50 ticks at
                // 10 GiB gives 500 GiB. With no ticks only the size string is shown.
                long bytes = PledgeTickMax * PledgeInterval * Application.Constants.BytesPerGiB;

                if (bytes == 0)
                {
                    return Application.ViewModelUtils.GetSizeString(bytes);
                }
                else
                {
                    return string.Format(CultureInfo.CurrentCulture, Resources.BandwidthPageMaxContributionValue,
                        PledgeValueText, Velvarel.Node.Application.ViewModelUtils.GetSizeString(bytes));
                }
            }
        }

        /// <summary>
        /// Gets presentation model for bubble to display information such as warnings.
        /// </summary>
        public InfoBubbleViewModel ContributionMaxEvaluationBubble { get; private set; }

        #endregion Dataset size information

        #region Contribution pledging

        /// <summary>
        /// Gets or sets the number of gigabytes represented by one tick of the pledge slider.
        /// </summary>
        public int PledgeInterval
        {
            get
            {
                return pledgeInterval;
            }
            set
            {
                if (value != pledgeInterval)
                {
                    pledgeInterval = value;
                    OnPropertyChanged(PledgeIntervalPropertyName);
                }
            }
        }

        /// <summary>
        /// Gets or sets the tick value corresponding with the slider's current value.
        /// </summary>
        public int PledgeTick
        {
            get
            {
                return pledgeTick;
            }
            set
            {
                if (value != pledgeTick)
                {
                    pledgeTick = value;
                    OnPropertyChanged(PledgeTickPropertyName);
                    UpdatePledgeValue();
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum value of the slider
        /// </summary>
        public int PledgeTickMax
        {
            get
            {
                return pledgeTickMax;
            }
            set
            {
                if (value != pledgeTickMax)
                {
                    // Only the first move of the maximum from 0 to a positive value counts as
                    // initialization.
                    bool previouslyUninitialized = false;

                    if (pledgeTickMax == 0 && value > 0) 
                    {
                        previouslyUninitialized = true;
                    }

                    pledgeTickMax = value;

                    OnPropertyChanged(PledgeTickMaxPropertyName);

                    // Assume it should still be maxed out.
                    if (previouslyUninitialized)
                    {                     
                        // On initialization the slider starts full. Later changes to the maximum
                        // leave the tick where it is.
                        PledgeTick = pledgeTickMax;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the minimum value of the slider
        /// </summary>
        public int PledgeTickMin
        {
            get
            {
                return pledgeTickMin;
            }
            set
            {
                if (value != pledgeTickMin)
                {
                    pledgeTickMin = value;
                    OnPropertyChanged(PledgeTickMinPropertyName);
                }
            }
        }

        /// <summary>
        /// Gets the amount of storage pledged to Velvarel by the user (the committed backup storage)
        /// </summary>
        public long PledgeValue
        {
            get
            {
                return this.Model.SelectedStorageQuota;
            }
            private set
            {
                // The guard ends the loop: the analysis below calls back into UpdatePledgeValue,
                // which sets the same value again and stops here.
                if (this.PledgeValue != value)
                {
                    // The pledge lives in the model's SelectedStorageQuota, not in a field of this
                    // page.
                    this.Model.SelectedStorageQuota = value;
                    OnPropertyChanged(PledgeValuePropertyName);
                    OnPropertyChanged(PledgeValueTextPropertyName);
                    EvaluateDatasetBandwidthConstraints();
                }
            }
        }

        /// <summary>
        /// Gets an amount of storage pledged to Velvarel by the user (the committed backup storage) as a display string.
        /// </summary>
        public string PledgeValueText
        {
            get
            {
                return Application.ViewModelUtils.GetSizeString(PledgeValue);
            }
        }

        /// <summary>
        /// Flags if the dataset size is over quota.
        /// </summary>
        public bool IsDataSetSizeOverQuota
        {
            get
            {
                return isDataSetSizeOverQuota;
            }
            set
            {
                if (value != isDataSetSizeOverQuota)
                {
                    isDataSetSizeOverQuota = value;
                    OnPropertyChanged(IsDataSetSizeOverQuotaPropertyName);
                }
            }
        }

        /// <summary>
        /// Gets or sets message to display when dataset size exceed size specified in contribution pledge.
        /// </summary>
        public string DataSetSizeExceedsFreeQuotaMessage { get; set; }

        #endregion Contribution pledging

        #region Private properties

        private int UploadBusinessHoursValue
        {
            get
            {
                return GetThrottleForTick(UploadBusinessHoursTick, Model.NodeSettings.UploadBandwidthCapacity);
            }
        }

        private int UploadOffHoursValue
        {
            get
            {
                return GetThrottleForTick(UploadOffHoursTick, Model.NodeSettings.UploadBandwidthCapacity);
            }
        }

        private int DownloadBusinessHoursValue
        {
            get
            {
                return GetThrottleForTick(DownloadBusinessHoursTick, Model.NodeSettings.DownloadBandwidthCapacity);
            }
        }

        private int DownloadOffHoursValue
        {
            get
            {
                return GetThrottleForTick(DownloadOffHoursTick, Model.NodeSettings.DownloadBandwidthCapacity);
            }
        }

        /// <summary>
        /// Gets or sets a flag denoting whether the pledge has been set automatically to match the dataset
        /// size with the required multiplier.
        /// </summary>
        private bool PledgeSetToMatchDataset
        {
            get;
            set;
        }

        #endregion Private properties

        #region Events
        
        /// <summary>
        /// Event handler for the user activating this page
        /// </summary>
        public override void OnActivated()
        {
            base.OnActivated();

            // Only on the first visit, and only if a quota was already chosen, the slider is
            // placed from that quota.
            if (!isPageViewed && Model.SelectedStorageQuota > 0)
            {
                // Integer division floors the quota. For example, 95 GiB at 10 GiB per tick gives
                // 9 ticks. ContributionPledgeChanged rounds up instead.
                int minimumPledgeTicks = (int)(this.Model.SelectedStorageQuota / Application.Constants.BytesPerGiB) / this.Model.PledgeTickInterval;
                this.PledgeTick = Math.Min(minimumPledgeTicks, this.PledgeTickMax);
            }

            isPageViewed = true;
            isPageCurrent = true;
        }

        /// <summary>
        /// Event handler for the user moving to a different page
        /// </summary>
        /// <param name="direction">The direction the user is moving</param>
        /// <remarks>
        /// This is used to indicate that the user is no longer actively viewing this page
        /// It expects that OnActivated will be called at some time in the future
        /// </remarks>
        public override void OnNavigatingAway(NavigationDirection direction)
        {
            base.OnNavigatingAway(direction);

            isPageCurrent = false;
        }

        /// <summary>
        /// Model discovery event handler
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        protected override void ModelDiscoveryCompletedHandler(object sender, EventArgs e)
        {
            // After discovery, an existing committed pledge is used in place of the dataset-based
            // default.
            EvaluateDatasetBandwidthConstraints(true);
        }

        /// <summary>
        /// Model nodes changed event handler.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        protected override void ModelNodesChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(IsSyncDesiredPropertyName);
            OnPropertyChanged(IsStorageDesiredPropertyName);
            OnPropertyChanged(IsSymmetricDesiredPropertyName);
            // The seeding and rate bubbles apply only to sync. The contribution bubble applies
            // only to storage.
            this.SeedingTimeEvaluationBubble.IsApplicable = this.IsSyncDesired;
            this.RateOfChangeMaxEvaluationBubble.IsApplicable = this.IsSyncDesired;
            this.ContributionMaxEvaluationBubble.IsApplicable = this.IsStorageDesired;

            EvaluateDatasetBandwidthConstraints();
        }

        /// <summary>
        /// Evaluate whether the page is valid, relevant and applicable based on the current context
        /// </summary>
        protected override void EvaluateContext()
        {
            // Equality, not a flag test, so only a storage-only setup needs a positive maximum
            // contribution to be valid. Without an analyzer the page stays valid.
            if (this.Model.NodeTypesDesired == NodeTypes.Storage)
            {
                this.Valid = this.ResourceConstraintAnalyzerService == null ? true : this.ResourceConstraintAnalyzerService.ContributionMaxBytes > 0;
            }
            else
            {
                this.Valid = true;
            }
            this.Applicable = true;
        }

        #endregion Events

        #region Private methods

        private static string GetBandwidthDisplay(bool useAsNeeded, int bandwidthValue, int capacity)
        {
            return string.Format(CultureInfo.CurrentCulture, Resources.BandwidthDisplay, Application.ViewModelUtils.GetBandwidthDisplay(useAsNeeded, bandwidthValue, capacity));
        }

        private static string GetPercentDisplay(bool useAsNeeded, int tickValue)
        {
            // As needed shows 80, the top tick's 32 × 2.5.
            double value = useAsNeeded ? 80 :
                tickValue * TickPercentage;

            return string.Format(CultureInfo.CurrentCulture, Resources.PercentDisplay, value);
        }

        private static int GetThrottleForTick(int tick, int capacity)
        {
            // For example, tick 20 at capacity 1000 gives 20 × 25 = 500.
            double value = tick * GetSingleTickValue(capacity);
            return (int)Math.Round(value);
        }

        private static int GetTickForThrottle(int throttle, int capacity)
        {
            // Rounded to the nearest tick. For example, 510 at capacity 1000 gives 510 / 25 =
            // 20.4, which is 20. A throttle above 80 percent of capacity gives a tick above
            // BandwidthTickMax.
            double value = throttle / GetSingleTickValue(capacity);
            return (int)Math.Round(value);
        }

        private static double GetSingleTickValue(int capacity)
        {
            // Capacity 1000 gives 25 per tick.
            return TickPercentage * capacity / 100;
        }

        private int GetBandwithTick(bool useAsNeeded, int bandwidthValue, int capacity)
        {
            // If use as needed, set to max
            if (useAsNeeded)
            {
                return BandwidthTickMax;
            }

            // Set to max if can't compute
            if (bandwidthValue == 0 || capacity == 0)
            {
                return BandwidthTickMax;
            }

            // Calculate
            return GetTickForThrottle(bandwidthValue, capacity);
        }

        private void SetBusinessDays(bool value, ThrottleDayOfWeek day, string propertyChangedName)
        {
            // Sets or clears only the given day's flag and leaves the other days as they are.
            this.Model.NodeSettings.Sync.BusinessDays = value ? (this.Model.NodeSettings.Sync.BusinessDays | day) : (this.Model.NodeSettings.Sync.BusinessDays & ~day);
            this.OnPropertyChanged(propertyChangedName);
            this.Model.OnBandwidthThrottleScheduleChanged();
        }

        /// <summary>
        /// Utility function to update bandwidth-related properties and model
        /// </summary>
        private void UpdateBandwidthValue(Action<int> setter, bool useAsNeeded, int value,
            string valuePropertyChangeName, string percentPropertyChangeName)
        {
            // "Use as needed" is interpreted as zero throttle
            setter(useAsNeeded ? 0 : value);

            OnPropertyChanged(valuePropertyChangeName);
            OnPropertyChanged(percentPropertyChangeName);

            // Raising this re-runs the constraint analysis through the BandwidthThrottleChanged
            // handler.
            this.Model.OnBandwidthThrottleChanged();
        }

        private void UpdateUploadBusinessHoursBandwidth()
        {
            UpdateBandwidthValue(bandwidth => this.Model.NodeSettings.Sync.BusinessHoursBandwidth = bandwidth,
                UploadBusinessHoursAsNeeded, UploadBusinessHoursValue,
                UploadBusinessHoursDisplayPropertyName, UploadBusinessHoursPercentDisplayPropertyName);
        }

        private void UpdateUploadOffHoursBandwidth()
        {
            UpdateBandwidthValue(bandwidth => this.Model.NodeSettings.Sync.OffHoursBandwidth = bandwidth,
                UploadOffHoursAsNeeded, UploadOffHoursValue,
                UploadOffHoursDisplayPropertyName, UploadOffHoursPercentDisplayPropertyName);
        }

        private void UpdateDownloadBusinessHoursBandwidth()
        {
            UpdateBandwidthValue(bandwidth => this.Model.NodeSettings.Sync.BusinessHoursDownloadBandwidth = bandwidth,
                DownloadBusinessHoursAsNeeded, DownloadBusinessHoursValue,
                DownloadBusinessHoursDisplayPropertyName, DownloadBusinessHoursPercentDisplayPropertyName);
        }

        private void UpdateDownloadOffHoursBandwidth()
        {
            UpdateBandwidthValue(bandwidth => this.Model.NodeSettings.Sync.OffHoursDownloadBandwidth = bandwidth,
                DownloadOffHoursAsNeeded, DownloadOffHoursValue,
                DownloadOffHoursDisplayPropertyName, DownloadOffHoursPercentDisplayPropertyName);
        }

        private void EvaluateDatasetBandwidthConstraints(bool useDiscoveredPledgeValue = false, bool datasetStatsChanged = false)
        {
            if (this.ResourceConstraintAnalyzerService != null)
            {
                // The analysis must run first. The pledge limits and the three evaluations below
                // all read its results.
                this.ResourceConstraintAnalyzerService.AnalyzeConstraints(this.Model);

                UpdatePledgeValues(useDiscoveredPledgeValue, datasetStatsChanged);

				EvaluateSeedingTimeResult();
				EvaluateRateOfChangeResult();
                EvaluateContributionMaxResult();

                OnPropertyChanged(SeedingTimeRangePropertyName);
                OnPropertyChanged(RateOfChangeMaxPropertyName);
                OnPropertyChanged(ContributionValuesTextPropertyName);
            }

            EvaluateContext();
        }

        private void EvaluateSeedingTimeResult()
        {
            TimeSpan value = ResourceConstraintAnalyzerService.SeedingTimeMax;

            // More than 30 days is an error and more than 10 days a warning. Anything up to 10
            // days is okay.
            if (value.TotalDays > 30)
            {
                Application.InfoBubbleViewModel.Update(SeedingTimeEvaluationBubble, Application.InfoBubbleViewModel.InfoBubbleType.Error,
                    Resources.BandwidthPageSeedingRangeErrorMessage, Resources.BandwidthPageSeedingRangeHelpLinkMessage, Resources.BandwidthPageSeedingRangeHelpLink);
            }
            else if (value.TotalDays > 10)
            {
                Application.InfoBubbleViewModel.Update(SeedingTimeEvaluationBubble, Application.InfoBubbleViewModel.InfoBubbleType.Warning,
                    Resources.BandwidthPageSeedingRangeWarningMessage, Resources.BandwidthPageSeedingRangeHelpLinkMessage, Resources.BandwidthPageSeedingRangeHelpLink);
            }
            else
            {
                Application.InfoBubbleViewModel.Update(SeedingTimeEvaluationBubble, Application.InfoBubbleViewModel.InfoBubbleType.Okay,
                    Resources.BandwidthPageSeedingRangeOkayMessage, null, null);
            }
        }
 
        private void EvaluateRateOfChangeResult()
        {
            // Convert GB to bytes
            long bytes = (long)(Model.DatasetRateOfChange * Application.Constants.BytesPerGiB);

            if (bytes > ResourceConstraintAnalyzerService.RateOfChangeMaxBytes)
            {
                Application.InfoBubbleViewModel.Update(RateOfChangeMaxEvaluationBubble, Application.InfoBubbleViewModel.InfoBubbleType.Error,
                    Resources.BandwidthPageRateOfChangeErrorMessage, Resources.BandwidthPageRateOfChangeHelpLinkMessage, Resources.BandwidthPageRateOfChangeHelpLink);
            }
            else
            {
                Application.InfoBubbleViewModel.Update(RateOfChangeMaxEvaluationBubble, Application.InfoBubbleViewModel.InfoBubbleType.Okay,
                    Resources.BandwidthPageRateOfChangeOkayMessage, null, null);
            }
        }

        private void EvaluateContributionMaxResult()
        {
            long maximumContribution = ResourceConstraintAnalyzerService.ContributionMaxBytes;

            // Convert GB to bytes
            long bytes = (long)(Model.DatasetTotalSize * Application.Constants.BytesPerGiB);

            // A symmetric node should pledge 1.5 times the dataset. For example, a 100 GiB dataset
            // needs 150 GiB.
            long datasetStorage = (long)(bytes * 1.5);

            // A 0 maximum means nothing can be contributed, and the model is told so.
            if (maximumContribution == 0)
            {
                Application.InfoBubbleViewModel.Update(ContributionMaxEvaluationBubble, Application.InfoBubbleViewModel.InfoBubbleType.Error,
                    Resources.BandwidthPageMaxContributionErrorMessage, Resources.BandwidthPageMaxContributionHelpLinkMessage, Resources.BandwidthPageMaxContributionHelpLink);

                // Indicate user can't contribute either in case they've never run the BCR
                this.Model.CanContribute = false;
            }
            else if (IsSymmetricDesired &&
                (maximumContribution / Application.Constants.BytesPerGiB < datasetStorage / Application.Constants.BytesPerGiB
                || PledgeValue / Application.Constants.BytesPerGiB < datasetStorage / Application.Constants.BytesPerGiB))
            {
                Application.InfoBubbleViewModel.Update(ContributionMaxEvaluationBubble, Application.InfoBubbleViewModel.InfoBubbleType.Warning,
                    Resources.BandwidthPageMaxContributionWarningMessage, Resources.BandwidthPageMaxContributionHelpLinkMessage, Resources.BandwidthPageMaxContributionHelpLink);

                // Indicate they can contribute but may not get much back
                this.Model.CanContribute = true;
            }
            else
            {
                // Without symmetric the okay message differs, and the 1.5 rule is not applied.
                string message = IsSymmetricDesired ? Resources.BandwidthPageMaxContributionOkayMessage : Resources.BandwidthPageMaxContributionOnlyOkayMessage;

                Application.InfoBubbleViewModel.Update(ContributionMaxEvaluationBubble, Application.InfoBubbleViewModel.InfoBubbleType.Okay, message, null, null);

                // Indicate they can contribute
                this.Model.CanContribute = true;
            }
        }

        private void UpdatePledgeValues(bool useDiscoveredValue, bool datasetStatsChanged)
        {
            if (this.ResourceConstraintAnalyzerService == null)
            {
                return;
            }
            // PledgeInterval must be set before the tick math below, which divides by it.
            PledgeInterval = this.Model.PledgeTickInterval;

            // Rounded up so the minimum tick is never below the minimum pledge. For example, 25
            // GiB at 10 GiB per tick gives 3 ticks (30 GiB).
            int pledgeTickMinValue =
                (int)Math.Ceiling(
                    Application.ResourceConstraintAnalysisThresholds.GetContributedBytesMinimum(this.Model) / (double)Application.Constants.BytesPerGiB /
                    PledgeInterval);
            PledgeTickMin = pledgeTickMinValue;

            long freeStorageBytes = GetEffectiveFreeSpace();

            // Rounded down so the maximum tick never exceeds the limit. For example, 505 GiB at 10
            // GiB per tick gives 50 ticks.
            int pledgeTickMaxValue = (int)(ResourceConstraintAnalyzerService.ContributionMaxBytes / PledgeInterval / Application.Constants.BytesPerGiB);
            int maxPossible = (int)(freeStorageBytes / PledgeInterval / Application.Constants.BytesPerGiB);

            // Pledge Maximum initially should be the minimum of the available free space and ContributionMax.
            PledgeTickMax = Math.Min(maxPossible, pledgeTickMaxValue);

            // Leave pledge slider at max so that the value doesn't accidentally change when the user moves off the page
            bool pledgeValueAtMax = PledgeTick == PledgeTickMax && PledgeTickMax > 0;

            // A pledge already committed on the node takes priority over every default.
            if (useDiscoveredValue && this.Model.CommittedStorageQuota > 0)
            {
                UpdatePledgeTickForSize(this.Model.CommittedStorageQuota);
            }
            else
            {
                // 1.5 times dataset size
                long minPossible = (long)(1.5 * this.Model.DatasetTotalSize * Application.Constants.BytesPerGiB);

                // Set default pledge tick value based on dataset size
                if (((!this.PledgeSetToMatchDataset || datasetStatsChanged)
                      && this.Model.CommittedStorageQuota == 0
                      && this.Model.DatasetTotalSize > 0 && this.ResourceConstraintAnalyzerService.ContributionMaxBytes >= minPossible))
                {
                    UpdatePledgeTickForSize(minPossible);

                    // Remember that we've auto-set pledge size to match dataset
                    this.PledgeSetToMatchDataset = true;
                }
                // If pledge can't be met, set maximum
                else if ((PledgeTick > PledgeTickMax && PledgeTickMax > 0) || pledgeValueAtMax)
                {
                    PledgeTick = PledgeTickMax;
                }
                // On initial configuration, slider defaults to max
                else if (PledgeTickMax > 0 && PledgeTick == 0 && !isPageViewed)
                {
                    UpdatePledgeTickForSize(this.ResourceConstraintAnalyzerService.ContributionMaxBytes);
                }
                // If storage is not an existing node type, the pledge is limited to the maximum
                else if ((this.Model.ExistingNodeTypes & NodeTypes.Storage) != NodeTypes.Storage &&
                         PledgeTick > PledgeTickMax)
                {
                    PledgeTick = PledgeTickMax;
                }
            }

            // Runs on every path so the model's quota follows the tick chosen above.
            UpdatePledgeValue();

            EvaluateContext();
        }

        private void UpdatePledgeValue()
        {
            int pledgeTickMinValue =
                (int)Math.Ceiling(
                    Application.ResourceConstraintAnalysisThresholds.GetContributedBytesMinimum(this.Model) / (double)Application.Constants.BytesPerGiB
                    / PledgeInterval);

            // At the minimum tick, unless the minimum equals the maximum, the pledge uses the
            // minimum recomputed from the model. Otherwise it is tick × GiB per tick. For example,
            // tick 3 at 10 GiB gives 30 GiB.
            PledgeValue = PledgeTick == PledgeTickMin && PledgeTickMin != PledgeTickMax ?
                 pledgeTickMinValue * PledgeInterval * Application.Constants.BytesPerGiB : PledgeTick * PledgeInterval * Application.Constants.BytesPerGiB;
        }

        private void UpdatePledgeTickForSize(long size)
        {
            // Rounded up so the ticks cover the size. For example, 150 GiB at 10 GiB per tick
            // gives 15 ticks, and 151 GiB gives 16.
            int pledgeTickValue = (int)Math.Ceiling(size / (double)Application.Constants.BytesPerGiB / PledgeInterval);

            // Make sure we don't go below the minimum pledge tick value.
            pledgeTickValue = pledgeTickValue >= PledgeTickMin ? pledgeTickValue : PledgeTickMin;
            
            // The tick is capped only when a maximum is known. With a 0 maximum it is left
            // uncapped.
            PledgeTick = pledgeTickValue > PledgeTickMax && PledgeTickMax > 0 ? PledgeTickMax : pledgeTickValue;
        }

        /// <summary>
        /// Handler for BandwidthThrottleChanged event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void BandwidthThrottleChanged(object sender, EventArgs e)
        {
            EvaluateDatasetBandwidthConstraints();
        }

        /// <summary>
        /// Handler for BandwidthThrottleScheduleChanged event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void BandwidthThrottleScheduleChanged(object sender, EventArgs e)
        {
            EvaluateDatasetBandwidthConstraints();
        }

        private void DatasetStatsChanged(object sender, EventArgs e)
        {
            // The flag lets the pledge be matched to the dataset again even though it was auto-set
            // before.
            EvaluateDatasetBandwidthConstraints(datasetStatsChanged: true);
            OnPropertyChanged(SeedingTimeLabelPropertyName);
        }

        private void ContributionPledgeChanged(object sender, EventArgs e)
        {
            // While the page is shown, the slider drives the quota. Otherwise a quota set
            // elsewhere moves the slider, rounded up to whole ticks.
            if (!isPageCurrent)
            {
                int newTicks = (int)Math.Ceiling(this.Model.SelectedStorageQuota / (double)Application.Constants.BytesPerGiB / PledgeInterval);
                if (newTicks != PledgeTick)
                {
                    PledgeTick = newTicks;
                }
            }
        }

        private void BandwidthCapacityChanged(object sender, EventArgs e)
        {
            // The ticks stay as they are and the stored throttles are recomputed for the new
            // capacity. For example, tick 20 at capacity 2000 stores 1000.
            UpdateUploadBusinessHoursBandwidth();
            UpdateUploadOffHoursBandwidth();
            UpdateDownloadBusinessHoursBandwidth();
            UpdateDownloadOffHoursBandwidth();
        }

        private void ContributionFreeSpaceChecked(object sender, EventArgs e)
        {
            // A fresh free-space figure can change the maximum tick. A committed pledge is still
            // preferred.
            UpdatePledgeValues(true, false);
        }

        #endregion Private methods
    }
}
