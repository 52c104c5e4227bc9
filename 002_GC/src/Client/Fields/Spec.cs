using UnityEngine;
using UnityEngine.UI;
using GC.Shared;
using TMPro;

namespace GC.Client.Fields
{
  /// <summary>
  /// Pflanzregel fuer ein Stueck: Pflanze und Abstaende.
  /// </summary>
  internal sealed class Spec
  {
    public Piece Piece;
    public Plant Plant;
    /// <summary>Abstand innerhalb der Reihe.</summary>
    public float Radius;
    /// <summary>
    /// Not described here; its role follows from the code that reads it.
    /// </summary>
    public float Body;
    /// <summary>Reihenabstand.</summary>
    public float Step;
  }
}
