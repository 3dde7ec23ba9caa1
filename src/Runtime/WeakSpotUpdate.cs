/*
 * Serializable plain record grouping scene and tree identifiers, piece and geometry numbers, a
 * level, three flags and four vectors.
 */
using UnityEngine;

namespace PeakFortnite.Runtime;

[System.Serializable]
internal sealed class WeakSpotUpdate {
  public string Scene;
  public string TreeKey;
  public int PieceId;
  public int GeometryVersion;
  public int Level;
  public bool HasMarker;
  public bool Critical;
  public bool Relocated;
  public Vector3 Point;
  public Vector3 Normal;
  public Vector3 Impact;
  public Vector3 ImpactNormal;
}
