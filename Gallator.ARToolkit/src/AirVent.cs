using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>A clean air pocket in Clear Sea; staying near it refills the tank.</summary>
    [AddComponentMenu("Gallator AR Toolkit/Eco/Clear Sea/Air Vent")]
    public sealed class AirVent : MonoBehaviour
    {
    }
}
