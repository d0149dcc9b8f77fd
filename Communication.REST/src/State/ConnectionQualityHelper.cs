using System;
using System.Collections.Generic;
using Communication.Common.Api.Requests;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.REST.State
{
    /// <summary>
    /// Helper class to classify the connection status.
    /// </summary>
    internal sealed class ConnectionQualityHelper
    {
        #region Fields

        /// <summary>
        /// Health is a moving average over the last DEFAULT_WINDOW_SIZE samples; with 3, one
        /// failure after two successes gives 2/3.
        /// </summary>
        private const int                 DEFAULT_WINDOW_SIZE = 3;
        private const double              HEALTH_COMPARE_THRESHOLD = 0.05;

        private readonly int              _windowSize;
        private readonly object           _samplesLock = new();
        private readonly Queue<double>    _samples = new();
        private double                    _sampleAccumulator;

        #endregion

        #region Constants

        public const double               HEALTH_MAX = 1;
        public const double               HEALTH_MIN = 0;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the health value of the connection.
        /// </summary>
        public double                     Health { get; private set; }

        #endregion


        #region Constructors

        /// <summary>
        /// Creates a new <see cref="ConnectionQualityHelper"/>.
        /// </summary>
        /// <param name="windowSize">samples consider for health calculation</param>
        /// <exception cref="ArgumentOutOfRangeException">thrown if window size is smaller 1</exception>
        public ConnectionQualityHelper(int windowSize = DEFAULT_WINDOW_SIZE)
        {
            // A window below 1 would make AddSample drop every new sample and divide by zero.
            if (windowSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(windowSize), "Window size has to be greater 0!");
            }

            _windowSize = windowSize;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Resets the health value to <paramref name="health"/>.
        /// </summary>
        /// <param name="health">The new health value.</param>
        public void Reset(double health)
        {
            // Out-of-range input is clamped, so Reset(1.5) starts at 1 and Reset(-2) at 0.
            if (health < HEALTH_MIN)
            {
                health = HEALTH_MIN;
            }
            else if (health > HEALTH_MAX)
            {
                health = HEALTH_MAX;
            }

            lock (_samplesLock)
            {
                _sampleAccumulator = 0;
                _samples.Clear();
                // Reset leaves one sample, so the next response is averaged with it: Reset(0) then
                // success gives 0.5 with a window of 2 or more.
                AddSample(health);
            }
        }

        /// <summary>
        /// Updates the health value according to the received response.
        /// </summary>
        /// <param name="responseCode"><see cref="StatusCode"/> of the response received.</param>
        /// <returns>If the health changed by more than the threshold, <c>true</c> will be returned. Otherwise, <c>false</c>.</returns>
        public bool OnResponse(StatusCode responseCode)
        {
            double lastHealth = Health;
            // Only timeouts and unauthorized responses count as bad connection; all other codes,
            // errors included, count as healthy.
            bool isSuccess = responseCode is not (StatusCode.Timeout or StatusCode.WaitForResponseTimedOut or StatusCode.NotAuthorized);

            // lastHealth is read outside the lock, so two calls at once can both compare against
            // the same old value.
            AddSample(isSuccess ? HEALTH_MAX : HEALTH_MIN);

            double diff = Math.Abs(lastHealth - Health);

            // A step counts as a change only above 0.05; with a window of 3 every step changes
            // health by at least 1/3.
            return diff > HEALTH_COMPARE_THRESHOLD;
        }

        private void AddSample(double newSample)
        {
            lock (_samplesLock)
            {
                _sampleAccumulator += newSample;
                _samples.Enqueue(newSample);

                #region dequeue old samples

                // One sample is added per call, so dropping at most one keeps the queue at the
                // window size.
                if (_samples.Count > _windowSize)
                {
                    _sampleAccumulator -= _samples.Dequeue();
                }
                #endregion

                // The running sum avoids re-summing the queue; Count is at least 1 here because a
                // sample was just added.
                Health = _sampleAccumulator / _samples.Count;
            }
        }

        #endregion
    }
}
