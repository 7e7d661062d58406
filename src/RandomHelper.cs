using System.Security.Cryptography;

namespace QuaraNo.Common.Encryption;

/// <summary>
/// Random values drawn from the framework's cryptographic generator
/// </summary>
public class RandomHelper
{
    /// <summary>
    /// A random double between <paramref name="min"/> and <paramref name="max"/>
    /// </summary>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <returns></returns>
    public virtual double Double(double min, double max) =>
        min + (max - min) * RandomNumberGenerator.GetInt32(int.MaxValue) / int.MaxValue;
}
