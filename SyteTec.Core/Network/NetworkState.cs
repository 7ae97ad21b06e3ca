namespace SyteTec.Core.Network
{
    /// <summary>
    /// Erreichbarkeit des Netzwerks, wie NetworkMonitor sie ermittelt.
    /// </summary>
    public enum NetworkState
    {
        /// <summary>
        /// The verification URL answers.
        /// </summary>
        Online,
        /// <summary>
        /// Only the gateway answers the ping.
        /// </summary>
        NoInternet,
        /// <summary>
        /// Neither the gateway nor the verification URL answers.
        /// </summary>
        Offline
    }
}
