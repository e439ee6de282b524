namespace Quanedex.Common.License
{
    using Quanedex.LegacyConfiguration;

    /// <summary>
    /// Provides handling of the 'unlicensed'-statistics used for evaluation.
    /// </summary>
    public static class LicenseStatistics
    {
        private const string UnlicensedSendCountKey = "UnlicensedSendCount";
        private const string UnlicensedPaymentCountKey = "UnlicensedPaymentCount";
        private const string PaymentAppId = "Entgelt";
        /// <summary>
        /// One lock guards both counters. It serializes the read-add-write only within this
        /// process.
        /// </summary>
        private static readonly object _syncRoot = new object();

        /// <summary>
        /// Gets the count of payroll data sendings without a valid license.
        /// </summary>
        public static int UnlicensedSendCount
        {
            // The send counter is kept under a configuration path. The payment counter below is
            // kept under an application id, so the two values are stored in different places.
            get => DConfiguration.GetInt("/app/oluemp", UnlicensedSendCountKey);
            private set => DConfiguration.SetValue("/app/oluemp", UnlicensedSendCountKey, value);
        }

        /// <summary>
        /// Gets the count of payroll data sendings without a valid license.
        /// </summary>
        public static int UnlicensedPaymentCount
        {
            get => DConfiguration.GetAppInt(PaymentAppId, UnlicensedPaymentCountKey);
            private set => DConfiguration.SetAppValue(PaymentAppId, UnlicensedPaymentCountKey, value);
        }

        /// <summary>
        /// Iterates the 'Unlicensed Sending'-counter.
        /// </summary>
        /// <returns>The count of payroll data sendings without a valid license.</returns>
        public static int IncrementUnlicensedSendCount()
        {
            // Adds one and returns the new total.
            return IncrementUnlicensedSendCount(1);
        }

        /// <summary>
        /// Iterates the 'Unlicensed Sending'-counter.
        /// </summary>
        /// <param name="incrementValue">The incrementValue.</param>
        /// <returns>The count of payroll data sendings without a valid license.</returns>
        public static int IncrementUnlicensedSendCount(int incrementValue)
        {
            lock (_syncRoot)
            {
                // Reads, adds and writes back under the lock, so parallel callers in this process
                // do not lose increments. A negative incrementValue lowers the count.
                var value = UnlicensedSendCount + incrementValue;
                UnlicensedSendCount = value;
                return value;
            }
        }

        /// <summary>
        /// Iterates the 'Unlicensed Payment'-counter.
        /// </summary>
        /// <returns>The count of payroll data sendings without a valid license.</returns>
        public static int IncrementUnlicensedPaymentCount()
        {
            return IncrementUnlicensedPaymentCount(1);
        }

        /// <summary>
        /// Iterates the 'Unlicensed Payment'-counter.
        /// </summary>
        /// <param name="incrementValue">The increment</param>
        /// <returns>The count of payroll data sendings without a valid license.</returns>
        public static int IncrementUnlicensedPaymentCount(int incrementValue)
        {
            lock (_syncRoot)
            {
                // Same read-add-write pattern as the send counter, applied to the payment
                // counter's own key.
                var value = UnlicensedPaymentCount + incrementValue;
                UnlicensedPaymentCount = value;
                return value;
            }
        }
    }
}
