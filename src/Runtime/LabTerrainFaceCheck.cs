/*
 * Runs a physics regression for terrain-face anchoring of build pieces. It spawns one cube, swaps
 * its box collider for a mesh collider and moves it around a fixed origin. At each spot it asks
 * BuildGrounding whether ramps, walls, floors and roofs are grounded or touch a terrain face. Each
 * expectation goes through the local Check, which counts it and throws on failure, so the first
 * broken case ends the run. The rock is destroyed in the finally block whether the checks pass or
 * throw. On success the returned string reports how many checks ran.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime
{
    internal static class LabTerrainFaceCheck
    {
        internal static string Run()
        {
            Scene sourceScene = SceneManager.GetActiveScene();
            Vector3 origin = new Vector3(81f, 2880f, -61f);
            GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
            rock.name = "Lab static cliff rock";
            rock.layer = LayerMask.NameToLayer("Map");
            // DestroyImmediate removes the box collider at once rather than at frame end, so only
            // the mesh collider answers the queries that follow.
            Object.DestroyImmediate(rock.GetComponent<BoxCollider>());
            MeshCollider collider = rock.AddComponent<MeshCollider>();
            collider.sharedMesh = rock.GetComponent<MeshFilter>().sharedMesh;
            int checks = 0;
            // This is the pivot about which rock positions are rotated for each ramp facing.
            Vector3 middle = new Vector3(2.56f, 0f, 2.56f);
            void Check(bool condition, string detail) { checks++; if (!condition) throw new System.InvalidOperationException("Terrain face regression: " + detail); }
            // SyncTransforms pushes the new pose into the physics scene, so queries see the moved
            // rock without waiting for a simulation step.
            void PutRock(Vector3 position, Vector3 size, Quaternion rotation) { rock.transform.SetPositionAndRotation(position, rotation); rock.transform.localScale = size; Physics.SyncTransforms(); }
            bool Contact(PeakFortnite.Core.PieceSpec spec) { return BuildGrounding.TryTerrainFaceContact(spec, origin); }
            try
            {
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    Quaternion yaw = Quaternion.Euler(0f, rotation * 90f, 0f);
                    // The local x offset is rotated about the pivot. For rotation 0, At(-0.25) is
                    // origin + (-0.25, 1.92, 2.56). For rotation 1 the offset (-2.81, 1.92, 0)
                    // turns to (0, 1.92, 2.81), giving origin + (2.56, 1.92, 5.37).
                    Vector3 At(float x) { return origin + middle + yaw * (new Vector3(x, 1.92f, middle.z) - middle); }
                    PeakFortnite.Core.PieceSpec ramp = new PeakFortnite.Core.PieceSpec(default(GridCell), PieceKind.Ramp, rotation, BuildMaterial.Wood, -1, false);
                    // The 0.7 cube has half-size 0.35, so centred at local x -0.25 its near face
                    // reaches local x 0.10.
                    PutRock(At(-0.25f), new Vector3(0.7f, 0.7f, 0.7f), yaw);
                    bool footing = BuildGrounding.Grounded(ramp, origin);
                    bool supported = Contact(ramp);
                    Check(!footing && supported, "a raised rock side must anchor ramp facing " + rotation + ", footing=" + footing + ", face contact=" + supported);
                    // Moved 0.12 farther out, the near face only reaches local x -0.02. The next
                    // check expects this gap to break contact.
                    PutRock(At(-0.37f), new Vector3(0.7f, 0.7f, 0.7f), yaw);
                    Check(!Contact(ramp), "an air gap must leave ramp unsupported facing " + rotation);
                }
                PeakFortnite.Core.PieceSpec anchoredWall = new PeakFortnite.Core.PieceSpec(default(GridCell), PieceKind.Wall, 0, BuildMaterial.Wood, -1, false);
                // This wall differs from anchoredWall only in its edit value, which the following
                // check treats as opening a center window.
                PeakFortnite.Core.PieceSpec windowWall = new PeakFortnite.Core.PieceSpec(default(GridCell), PieceKind.Wall, 0, BuildMaterial.Wood, 0b111101111, false);
                PutRock(origin + new Vector3(2.5f, 1.75f, 0f), Vector3.one * 0.3f, Quaternion.identity);
                Check(Contact(anchoredWall) && !BuildGrounding.Grounded(anchoredWall, origin), "full wall is anchored through its midsection");
                Check(!Contact(windowWall), "rock passing through a center window must leave that edited wall unsupported");
                PeakFortnite.Core.PieceSpec sideRamp = new PeakFortnite.Core.PieceSpec(default(GridCell), PieceKind.Ramp, 0, BuildMaterial.Wood, -1, false);
                PutRock(origin + new Vector3(1.1f, 1.54f, 2.05f), new Vector3(0.16f, 0.18f, 0.16f), Quaternion.identity);
                Check(!BuildGrounding.Grounded(sideRamp, origin) && Contact(sideRamp), "a small rock intersecting the interior of the ramp surface must anchor it");
                PutRock(origin + new Vector3(1.1f, 2.05f, 2.05f), new Vector3(0.16f, 0.18f, 0.16f), Quaternion.identity);
                Check(!Contact(sideRamp), "rock above the actual ramp surface and inside its bounds must leave it unsupported");
                // The rock goes back to the wall-anchoring spot so that only its name and layer
                // change for the vegetation check.
                PutRock(origin + new Vector3(2.5f, 1.75f, 0f), Vector3.one * 0.3f, Quaternion.identity);
                rock.name = "Lab tree"; rock.layer = LayerMask.NameToLayer("Terrain");
                Check(!Contact(anchoredWall), "tree collider must not anchor a wall even on the terrain layer");
                // Only the name is restored; the layer stays on Terrain for the floor and roof
                // checks below.
                rock.name = "Lab static cliff rock";

                PeakFortnite.Core.PieceSpec floor = new PeakFortnite.Core.PieceSpec(default(GridCell), PieceKind.Floor, 0, BuildMaterial.Wood, -1, false);
                PutRock(origin + new Vector3(middle.x, 0.15f, middle.z), new Vector3(0.35f, 0.38f, 0.35f), Quaternion.identity);
                Check(Contact(floor), "rock touching the top of a floor must count as terrain contact");
                PeakFortnite.Core.PieceSpec roof = new PeakFortnite.Core.PieceSpec(default(GridCell), PieceKind.Roof, 0, BuildMaterial.Wood, -1, false);
                PutRock(origin + new Vector3(-0.15f, 0.3f, middle.z), new Vector3(0.5f, 0.5f, 0.8f), Quaternion.identity);
                Check(Contact(roof), "rock touching the side of the roof must count as terrain contact");
                // This confirms that setting up the queries did not switch the active scene.
                Check(SceneManager.GetActiveScene() == sourceScene, "query setup changed the active scene");
                return $"PASS terrain face geometry: {checks} checks; native ramp contacts and gaps across four facings, roof side, floor top, window aperture, vegetation exclusion and active scene verified.";
            }
            finally { Object.DestroyImmediate(rock); Physics.SyncTransforms(); }
        }
    }
}
