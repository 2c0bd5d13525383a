/*
 * Event data carrying a feature id, name and integer price, stored exactly as passed to the
 * constructor and read-only afterwards.
 */
using System;

namespace EvmeRen.Controls;

public class UnlockRequestedEventArgs : EventArgs
{
    public string FeatureId { get; }
    public string FeatureName { get; }
    public int Price { get; }

    public UnlockRequestedEventArgs(string featureId, string featureName, int price)
    {
        FeatureId = featureId;
        FeatureName = featureName;
        Price = price;
    }
}
