/*
 * Event data holding a feature id and name, set once in the constructor and read-only afterwards.
 */
using System;

namespace EvmeRen.Controls;

public class PurchaseCompletedEventArgs : EventArgs
{
    public string FeatureId { get; }
    public string FeatureName { get; }

    public PurchaseCompletedEventArgs(string featureId, string featureName)
    {
        FeatureId = featureId;
        FeatureName = featureName;
    }
}
