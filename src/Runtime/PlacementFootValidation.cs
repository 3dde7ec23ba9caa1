/*
 * Builds a throwaway physics scene and drives PlacementFootAssist.ValidateFixture through many
 * foot-overlap cases, using synthetic box and ring meshes and imported building collision meshes.
 * Run creates a root object, a query collider from CreateQuery, and a sphere foot and head.
 * Between checks it moves the foot and swaps radii, meshes, lift caps and blocking colliders.
 * PhysicsPoseCases and RampCases add render-versus-physics pose cases and sloped-ramp cases, and
 * each returns how many cases it finished. Every assertion goes through Checks, which counts it
 * and throws on the first failure. The static MaximumLift, the query owner, the root and every
 * created mesh are restored or destroyed in finally blocks.
 */
using PeakFortnite.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakFortnite.Runtime
{
	internal static class PlacementFootValidation
	{
		/// <summary>
		/// Returns a PASS summary when every assertion holds; otherwise the first failed assertion
		/// throws InvalidOperationException out of this method after cleanup.
		/// </summary>
		public static string Run()
		{
			Checks checks = new Checks();
			GameObject root = new GameObject("Placement foot physics validation");
			// Every fixture object below is parented under root, so the single
			// DestroyImmediate(root) in finally removes them together.
			root.transform.position = new Vector3(0f, 5200f, 0f);
			List<Mesh> meshes = new List<Mesh>();
			GameObject queryOwner = null;
			// The checks below set the static cap to .45, .02 and NaN, so the caller's value is
			// kept here and restored in finally.
			float originalLimit = PlacementFootAssist.MaximumLift;
			MeshCollider candidate = null;
			GameObject footObject = null;
			Collider[] feet = null;
			Collider[] rest = null;
			string summary;

			// Reads candidate, feet and rest from the enclosing scope. SyncTransforms runs first
			// so that transform moves made since the last query reach the physics scene before
			// ValidateFixture looks at them.
			bool Validate(
				out float lift,
				out string reason,
				bool assistable = true,
				bool canMove = true,
				Collider[] held = null)
			{
				Physics.SyncTransforms();
				return PlacementFootAssist.ValidateFixture(
					candidate,
					feet,
					null,
					rest,
					assistable,
					canMove,
					held,
					out lift,
					out reason);
			}

			// Sets only the local offset, so y is measured from the deck's centre: the deck spans
			// -.12 to .12 and the query sits at the root position.
			void SetFoot(float y)
			{
				footObject.transform.localPosition = new Vector3(0f, y, 0f);
			}

			try
			{
				PlacementFootAssist.MaximumLift = .45f;
				// The deck is a 2 x .24 x 2 box centred on the query, with its top face at local y
				// .12.
				Mesh deck = BoxMesh(
					new Vector3(-1f, -.12f, -1f),
					new Vector3(1f, .12f, 1f));
				meshes.Add(deck);
				candidate = PlacementFootAssist.CreateQuery(
					deck, root.transform.position, out queryOwner);
				// The owner keeps its world position under root and is released by ReleaseQuery in
				// finally.
				queryOwner.transform.SetParent(root.transform, true);

				footObject = new GameObject("Physical foot");
				footObject.transform.SetParent(root.transform, false);
				SphereCollider foot = footObject.AddComponent<SphereCollider>();
				foot.radius = .08f;
				GameObject headObject = new GameObject("Physical head");
				headObject.transform.SetParent(root.transform, false);
				headObject.transform.localPosition = new Vector3(0f, 1.2f, 0f);
				SphereCollider head = headObject.AddComponent<SphereCollider>();
				head.radius = .1f;
				feet = new Collider[] { foot };
				rest = new Collider[] { head };
				// At y .17 the radius-.08 foot reaches down to .09, which is .03 into the deck top
				// at .12: a shallow upper overlap.
				SetFoot(.17f);
				Physics.SyncTransforms();
				// Independent check with the foot as the first shape: it needs a depth above .015
				// (here about .03) pushing mostly upward (y > .9).
				bool productionDirectionDetected = Physics.ComputePenetration(
					foot,
					foot.transform.position,
					foot.transform.rotation,
					candidate,
					candidate.transform.position,
					candidate.transform.rotation,
					out Vector3 penetrationDirection,
					out float penetrationDistance) &&
					penetrationDistance > .015f &&
					penetrationDirection.y > .9f;
				// Computed before the assert so the active/disabled/inactive results show in both
				// the failure message and the summary.
				string variantReason = QueryVariants(candidate, foot);
				checks.Assert(productionDirectionDetected,
					"production active/cooked query must support " +
					"primitive-first penetration; " +
					variantReason);

				// At y .20 the foot's bottom touches the deck top exactly (.20 - .08 = .12), so
				// success with zero lift is expected.
				SetFoot(.20f);
				checks.Assert(
					Validate(out float zeroLift, out string zeroReason) &&
					zeroLift == 0f,
					"normal deck contact must not lift: " + zeroReason);

				SetFoot(.17f);
				// Expected lift is about .12 - (.17 - .08) = .03, hence the .025 to .045 window.
				checks.Assert(
					Validate(out float shallowLift, out string shallowReason) &&
					shallowLift > .025f && shallowLift < .045f,
					"shallow upper foot overlap must find the small upward " +
					"escape: " + shallowReason);

				checks.Assert(!Validate(
						out _,
						out _,
						assistable: false,
						canMove: true),
					"walls/other shapes must refuse assist overlap");
				checks.Assert(!Validate(
						out _,
						out _,
						assistable: true,
						canMove: false),
					"immobile/climbing body must refuse assist overlap");

				// The foot centre at -.09 lies below the deck midpoint 0, so any escape would be
				// downward. The call must fail and still fill in a non-empty reason.
				SetFoot(-.09f);
				checks.Assert(
					!Validate(
						out _,
						out string downwardReason,
						assistable: true,
						canMove: true),
					"foot below the deck midpoint must be refused safely");
				checks.Assert(!string.IsNullOrEmpty(downwardReason),
					"refused lower-side overlap needs a placement reason");

				// A radius-.025 sphere at the centre sits wholly inside the .24-thick deck and
				// crosses no surface.
				SetFoot(0f);
				foot.radius = .025f;
				checks.Assert(!Validate(out _, out _),
					"fully enclosed foot must not pass through the ComputePenetration backface blind spot");
				// The farthest corner of this tiny box lies about sqrt(.055² + .015² + .015²) ≈
				// .059 from the origin, so the radius-.12 sphere contains the whole hull. The
				// sphere centre at x 0 lies outside the hull's x range of .035 to .055.
				Mesh tinySource = BoxMesh(
					new Vector3(.035f, -.015f, -.015f),
					new Vector3(.055f, .015f, .015f));
				meshes.Add(tinySource);
				candidate.sharedMesh = tinySource;
				foot.radius = .12f;
				checks.Assert(!Validate(out _, out _),
					"a source hull wholly inside a sphere whose centre lies outside the hull must be refused");
				candidate.sharedMesh = deck;
				// With radius .6 at y .13 the bottom sits at -.47, so clearing the top needs .12 +
				// .47 = .59, which is above the .45 cap.
				foot.radius = .6f;
				SetFoot(.13f);
				checks.Assert(!Validate(out _, out _),
					"escape beyond the .45m cap must be refused");
				foot.radius = .08f;
				SetFoot(.17f);
				// The .03 lift the shallow case needs exceeds a .02 cap.
				PlacementFootAssist.MaximumLift = .02f;
				checks.Assert(!Validate(out _, out _),
					"configured smaller cap must be enforced");
				PlacementFootAssist.MaximumLift = float.NaN;
				checks.Assert(!Validate(out _, out _),
					"invalid configuration must disable assist safely");
				PlacementFootAssist.MaximumLift = .45f;

				// The sphere is disabled so only the capsule touches the deck. With height .24 on
				// the y axis its bottom is .12 below centre, so at .21 it reaches .09, the same
				// .03 overlap as the sphere case.
				foot.enabled = false;
				CapsuleCollider capsule = footObject.AddComponent<CapsuleCollider>();
				capsule.radius = .08f;
				capsule.height = .24f;
				capsule.direction = 1;
				SetFoot(.21f);
				Physics.SyncTransforms();
				checks.Assert(
					PlacementFootAssist.ValidateFixture(
						candidate,
						new Collider[] { capsule },
						null,
						rest,
						true,
						true,
						null,
						out float capsuleLift,
						out string capsuleReason) &&
					capsuleLift > .025f && capsuleLift < .045f,
					"physical capsule foot must produce the same shallow correction: " +
					capsuleReason);
				// Removes the capsule and restores the sphere foot at .17 for the checks that
				// follow.
				UnityEngine.Object.DestroyImmediate(capsule);
				foot.enabled = true;
				SetFoot(.17f);

				// Declared outside the try so the finally can release the second query even when
				// an assert throws.
				GameObject batchOwner = null;
				try
				{
					// This second deck is raised .03, so its top is at .15 and the foot bottom at
					// .09 needs about .06 to clear both decks, hence the .055 to .075 window.
					MeshCollider raised = PlacementFootAssist.CreateQuery(
						deck, root.transform.position + Vector3.up * .03f,
						out batchOwner);
					Physics.SyncTransforms();
					checks.Assert(
						PlacementFootAssist.ValidateFixture(
							new MeshCollider[] { candidate, raised },
							feet,
							null,
							rest,
							true,
							true,
							null,
							0,
							out float batchLift,
							out string batchReason) &&
						batchLift > .055f && batchLift < .075f,
						"batched source roots must share one sufficient correction: " +
						batchReason);
					// The roots are passed in reverse order and the lift must match the first
					// batch result within .001.
					checks.Assert(
						PlacementFootAssist.ValidateFixture(
							new MeshCollider[] { raised, candidate },
							feet,
							null,
							rest,
							true,
							true,
							null,
							0,
							out float reversedLift,
							out batchReason) &&
						Mathf.Abs(batchLift - reversedLift) < .001f,
						"batch correction must not depend on root ordering: " +
						batchReason);
				}
				finally
				{
					PlacementFootAssist.ReleaseQuery(batchOwner, true);
				}

				// The 10 expected cases are 5 foot shapes times 2 ceiling cases. The delegate is
				// checks.Assert, so those assertions add to checks.Count.
				int poseCases = PhysicsPoseCases(
					candidate, root.transform, foot, head, checks.Assert);
				checks.Assert(poseCases == 10,
					"sphere/box/all capsule axes must use current physics pose " +
					"under render translation and rotation, with and without a ceiling");

				// The ceiling's underside is at 1.325 - .015 = 1.31. The head's top at 1.2 + .1 =
				// 1.3 would rise to 1.33 after the .03 lift, so the path is blocked.
				GameObject ceiling = new GameObject("Thin ceiling");
				ceiling.transform.SetParent(root.transform, false);
				ceiling.transform.localPosition = new Vector3(0f, 1.325f, 0f);
				BoxCollider ceilingBox = ceiling.AddComponent<BoxCollider>();
				ceilingBox.size = new Vector3(1f, .03f, 1f);
				checks.Assert(!Validate(out _, out _),
					"thin ceiling must block the complete head path");
				// The same ceiling box passed as the held array must no longer block, so a
				// positive lift is required.
				checks.Assert(
					Validate(out float heldLift, out string heldReason,
						true, true, new Collider[] { ceilingBox }) &&
					heldLift > 0f,
					"held-item colliders must be excluded from clearance: " +
					heldReason);
				// 991 is both the ceiling's PieceId and the int argument to the array overload,
				// and a positive lift is required with the ceiling still present.
				ceiling.AddComponent<BuildPieceTag>().PieceId = 991;
				checks.Assert(
					PlacementFootAssist.ValidateFixture(
						new MeshCollider[] { candidate },
						feet,
						null,
						rest,
						true,
						true,
						null,
						991,
						out float editLift,
						out string editReason) &&
					editLift > 0f,
					"the old geometry of an edited piece must be excluded by ID: " +
					editReason);
				// The ceiling is destroyed here so it cannot affect the head and collider-state
				// checks below.
				UnityEngine.Object.DestroyImmediate(ceiling);

				// Placing the radius-.1 head at foot height makes it overlap the deck, so
				// validation must fail.
				headObject.transform.localPosition = new Vector3(0f, .17f, 0f);
				checks.Assert(!Validate(out _, out _),
					"head/torso overlap must never be corrected as foot contact");
				headObject.transform.localPosition = new Vector3(0f, 1.2f, 0f);
				// A disabled or trigger foot must yield success with zero lift rather than a
				// refusal.
				foot.enabled = false;
				checks.Assert(
					Validate(out float disabledLift, out _) && disabledLift == 0f,
					"disabled body collider must be ignored");
				foot.enabled = true;
				foot.isTrigger = true;
				checks.Assert(
					Validate(out float triggerLift, out _) && triggerLift == 0f,
					"trigger body collider must be ignored");
				foot.isTrigger = false;
				Physics.SyncTransforms();
				// The overlapping sphere moves out of the empty feet array into the third
				// argument, and validation must fail.
				checks.Assert(
					!PlacementFootAssist.ValidateFixture(
						candidate,
						Array.Empty<Collider>(),
						feet,
						rest,
						true,
						true,
						null,
						out _,
						out _),
					"calf contact without real foot penetration must refuse assist");

				// The ring has a square hole of half-width .11 at the centre. A radius-.08 foot
				// centred at x 0 fits inside the hole even though its bottom at .04 is below the
				// deck top.
				Mesh ring = RingMesh(.11f);
				meshes.Add(ring);
				candidate.sharedMesh = ring;
				SetFoot(.12f);
				checks.Assert(
					Validate(out float holeLift, out string holeReason) &&
					holeLift == 0f,
					"narrow edit opening must preserve true source-mesh clearance: " +
					holeReason);

				// Shifted to x .07, the sphere spans x -.01 to .15 and crosses the hole edge at
				// .11, so it overlaps the ring and needs a lift.
				footObject.transform.localPosition = new Vector3(.07f, .17f, 0f);
				checks.Assert(
					Validate(out holeLift, out holeReason) && holeLift > 0f,
					"hole-edge contact should use a real shallow foot overlap: " +
					holeReason);

				var spec = new PieceSpec(
					new GridCell(0, 0, 0),
					PieceKind.Floor,
					0,
					BuildMaterial.Wood,
					-1,
					false);
				// If TryCollision fails, the assert throws before the mesh is added to meshes.
				checks.Assert(
					SourceBuildingAssets.TryCollision(spec,
						out Mesh sourceMesh),
					"imported full-floor source hull is required");
				meshes.Add(sourceMesh);
				candidate.sharedMesh = sourceMesh;
				// Copies are taken before the query so the comparisons below can detect any change
				// to the mesh data.
				Vector3[] sourceVertices = sourceMesh.vertices;
				int[] sourceTriangles = sourceMesh.triangles;
				// The foot centre sits .04 above the mesh's top bounds, so the radius-.08 sphere
				// reaches about .04 into the surface if the top is flat there.
				Vector3 deckCenter = sourceMesh.bounds.center;
				deckCenter.y = sourceMesh.bounds.max.y + .04f;
				footObject.transform.localPosition = deckCenter;
				headObject.transform.localPosition = deckCenter +
					Vector3.up * 1.2f;
				checks.Assert(
					Validate(out float producedLift, out string producedReason) &&
					producedLift > .01f && producedLift <= .45f,
					"imported floor hull must support exact shallow-foot assist: " +
					producedReason);
				// Confirms the query collider still holds this mesh and is still non-convex,
				// enabled and active after validating.
				checks.Assert(
					candidate.sharedMesh == sourceMesh &&
					!candidate.convex && candidate.enabled &&
					queryOwner.activeSelf,
					"queries must not mutate the borrowed collider's mesh, " +
						"convexity or enabled state");
				checks.Assert(Same(sourceVertices, sourceMesh.vertices) &&
					Same(sourceTriangles, sourceMesh.triangles),
					"source collision vertices/triangles must remain byte-value identical");

				PieceSpec editedSpec = spec.Copy();
				editedSpec.EditMask = 7;
				checks.Assert(
					SourceBuildingAssets.TryCollision(editedSpec,
						out Mesh editedSourceMesh),
					"imported edited-floor hull is required");
				meshes.Add(editedSourceMesh);
				candidate.sharedMesh = editedSourceMesh;
				// Scans a grid in steps of .32 up to 4.82 on x and z with the foot centred at the
				// top bounds. The scan stops at the first point where validation succeeds with
				// zero lift.
				bool sawInteriorHole = false;
				for (float x = .32f; x < 4.82f && !sawInteriorHole; x += .32f)
					for (float z = .32f; z < 4.82f && !sawInteriorHole; z += .32f)
					{
						footObject.transform.localPosition = new Vector3(x,
							editedSourceMesh.bounds.max.y, z);
						headObject.transform.localPosition = new Vector3(x,
							editedSourceMesh.bounds.max.y + 1.2f, z);
						sawInteriorHole =
							Validate(out float editedLift, out _) &&
							editedLift == 0f;
					}
				checks.Assert(sawInteriorHole,
					"actual source edit must retain a passable interior hole");
				// The 24 expected cases are 3 materials times 4 rotations times 2 foot kinds.
				int rampCases = RampCases(
					candidate, foot, head, meshes, checks.Assert);
				checks.Assert(rampCases == 24,
					"all three source ramp materials/four rotations/sphere and " +
					"capsule feet must run");

				// Built only after every assertion above has passed, because any failure throws
				// before this line.
				summary = "PASS placement foot physics: " + checks.Count +
					" checks; active cooked query, upper/lower/both enclosure " +
					"directions, capsule feet, combined batch, cap, ceiling, " +
					"held item, edit exclusion/holes, and mesh immutability; " +
					"source ramp shape cases=" + rampCases +
					"; physical/render pose cases=" + poseCases + ". " +
					variantReason +
					". Native ragdoll lift still requires a player test; " +
					"remote assist-dependent overlaps are refused.";
			}
			finally
			{
				// These steps also run when an assert throws. ReleaseQuery runs before root is
				// destroyed even though the owner is a child of root.
				PlacementFootAssist.MaximumLift = originalLimit;
				PlacementFootAssist.ReleaseQuery(queryOwner, true);
				UnityEngine.Object.DestroyImmediate(root);
				// Unity's == treats destroyed objects as null, so entries that are already gone
				// are skipped.
				foreach (Mesh mesh in meshes)
					if (mesh != null)
						UnityEngine.Object.DestroyImmediate(mesh);
			}
			return summary;
		}

		/// <summary>
		/// Runs 10 cases in which a frozen, interpolated rigidbody's rendered transform is moved
		/// away from its physics pose. For each case it checks that validation results and lift
		/// stay tied to the physics pose. The caller's foot and head are disabled and restored
		/// afterward.
		/// </summary>
		static int PhysicsPoseCases(
			MeshCollider candidate,
			Transform parent,
			Collider oldFoot,
			Collider oldHead,
			Action<bool, string> check)
		{
			bool autoSync = Physics.autoSyncTransforms;
			bool footWasEnabled = oldFoot.enabled;
			bool headWasEnabled = oldHead.enabled;
			int count = 0;
			oldFoot.enabled = oldHead.enabled = false;
			// With auto-sync off, transform writes stay out of the physics scene until
			// SyncTransforms runs, which lets the rendered and physics poses diverge.
			Physics.autoSyncTransforms = false;
			Collider foot = null;
			SphereCollider head = null;

			bool Validate(out float lift, out string reason)
			{
				return PlacementFootAssist.ValidateFixture(
					candidate,
					new Collider[] { foot },
					null,
					new Collider[] { head },
					true,
					true,
					null,
					out lift,
					out reason);
			}

			try
			{
				for (int shape = 0; shape < 5; shape++)
				for (int ceilingCase = 0; ceilingCase < 2; ceilingCase++)
				{
					GameObject body = null;
					GameObject ceiling = null;
					try
					{
						body = new GameObject("Physics-pose foot fixture");
						body.transform.SetParent(parent, false);
						// The non-uniform scale makes each foot's world extent differ from its
						// local size. Sphere extents use the largest axis scale, 1.4.
						body.transform.localScale = new Vector3(1.2f, .9f, 1.4f);
						Rigidbody physicsBody = body.AddComponent<Rigidbody>();
						physicsBody.useGravity = false;
						physicsBody.constraints = RigidbodyConstraints.FreezeAll;
						physicsBody.interpolation = RigidbodyInterpolation.Interpolate;
						GameObject footPart = new GameObject("Compound physical foot");
						footPart.transform.SetParent(body.transform, false);
						float bottomExtent;
						if (shape == 0)
						{
							SphereCollider sphere = footPart.AddComponent<SphereCollider>();
							sphere.radius = .08f;
							foot = sphere;
							// .08 * 1.4 = .112.
							bottomExtent = .112f;
						}
						else if (shape == 1)
						{
							BoxCollider box = footPart.AddComponent<BoxCollider>();
							box.size = new Vector3(.14f, .16f, .12f);
							foot = box;
							// Half of the .16 box height times the .9 y scale gives .072.
							bottomExtent = .072f;
						}
						else
						{
							CapsuleCollider capsule = footPart.AddComponent<CapsuleCollider>();
							capsule.radius = .08f;
							capsule.height = .3f;
							capsule.direction = shape - 2;
							foot = capsule;
							// A capsule's radius scales by the larger of the two scales across its
							// axis. For the x axis that is max(.9, 1.4) = 1.4, for y it is
							// max(1.2, 1.4) = 1.4, and for z it is max(1.2, .9) = 1.2.
							float scaledRadius = .08f *
								(capsule.direction == 2 ? 1.2f : 1.4f);
							// For the y axis the bottom is the larger of the radius and the
							// half-height, .15 * .9 = .135.
							bottomExtent = capsule.direction == 1
								? Mathf.Max(scaledRadius, .135f)
								: scaledRadius;
						}
						// Dividing by the .9 y scale puts the foot bottom at world .12 - .025, so
						// every shape starts .025 inside the deck top.
						footPart.transform.localPosition = new Vector3(
							.03f, (.12f + bottomExtent - .025f) / .9f, .02f);
						GameObject headPart = new GameObject("Compound physical head");
						headPart.transform.SetParent(body.transform, false);
						// 1.3333334 * .9 = 1.2 and .071428575 * 1.4 = .1, which reproduce the main
						// head at 1.2 with radius .1.
						headPart.transform.localPosition = new Vector3(0f, 1.3333334f, 0f);
						head = headPart.AddComponent<SphereCollider>();
						head.radius = .071428575f;
						if (ceilingCase == 1)
						{
							ceiling = new GameObject("Physical pose thin ceiling");
							ceiling.transform.SetParent(parent, false);
							ceiling.transform.localPosition = new Vector3(0f, 1.325f, 0f);
							ceiling.AddComponent<BoxCollider>().size =
								new Vector3(1f, .03f, 1f);
						}
						// The only sync in each case, so the baseline and the stored poses below
						// reflect the same physics pose.
						Physics.SyncTransforms();
						Vector3 bodyPosition = physicsBody.position;
						Quaternion bodyRotation = physicsBody.rotation;
						Vector3 footPosition = foot.transform.position;
						Quaternion footRotation = foot.transform.rotation;
						bool baseline = Validate(out float baseLift, out string baseReason);
						string label = "physical pose " + shape +
							(ceilingCase == 1 ? " ceiling" : " clear");
						// Without a ceiling the .025 overlap must pass with a lift between .01 and
						// .1. With the ceiling, whose underside is at 1.31, it must fail because
						// the head top at 1.3 would cross it.
						check(baseline == (ceilingCase == 0) &&
							(ceilingCase == 1 || (baseLift > .01f && baseLift < .1f)),
							label + " baseline must exercise a shallow physical overlap: " +
							baseReason);
						bool penetrates = Physics.ComputePenetration(
							foot,
							footPosition,
							footRotation,
							candidate,
							candidate.transform.position,
							candidate.transform.rotation,
							out _,
							out float depth);
						check(penetrates && depth > .01f,
							label + " independent physical-pose oracle must penetrate");
						// No sync follows these writes, so the rigidbody keeps its old physics
						// pose while the transform moves .5 up and turns 37 degrees.
						body.transform.position = bodyPosition + Vector3.up * .5f;
						body.transform.rotation = Quaternion.Euler(0f, 37f, 0f) * bodyRotation;
						check(Vector3.Distance(physicsBody.position, body.transform.position) > .4f &&
							Quaternion.Angle(physicsBody.rotation, body.transform.rotation) > 30f,
							label + " fixture must establish distinct rendered and physical poses");
						bool lagged = Validate(out float laggedLift, out string laggedReason);
						check(lagged == baseline &&
							(ceilingCase == 1 || Mathf.Abs(laggedLift - baseLift) < .002f),
							label + " rendered lag must not change clearance/lift computed " +
							"from the current physics pose: " + laggedReason);
						check(physicsBody.position == bodyPosition &&
							physicsBody.rotation == bodyRotation,
							label + " validation must not move the actual rigidbody");
						count++;
					}
					finally
					{
						// Child colliders are disabled before the body is destroyed.
						if (body != null)
						{
							Collider[] cleanup = body.GetComponentsInChildren<Collider>();
							for (int item = 0; item < cleanup.Length; item++)
								cleanup[item].enabled = false;
							UnityEngine.Object.DestroyImmediate(body);
						}
						if (ceiling != null)
							UnityEngine.Object.DestroyImmediate(ceiling);
					}
				}
				return count;
			}
			finally
			{
				oldFoot.enabled = footWasEnabled;
				oldHead.enabled = headWasEnabled;
				// Flushes the remaining transform writes before auto-sync is restored to the
				// caller's setting.
				Physics.SyncTransforms();
				Physics.autoSyncTransforms = autoSync;
			}
		}

		/// <summary>
		/// Runs 24 cases over every ramp material and rotation with a sphere and then a capsule
		/// foot. For each, it places the foot along the ramp's true slope normal, checks clearance,
		/// lift, the cap and headroom, and verifies that the mesh stays unchanged.
		/// </summary>
		static int RampCases(
			MeshCollider candidate,
			SphereCollider sphere,
			SphereCollider head,
			List<Mesh> owned,
			Action<bool, string> check)
		{
			int count = 0;
			// The capsule is added to the sphere's own GameObject, so both share a transform and
			// only the enabled one takes part.
			CapsuleCollider capsule = sphere.gameObject.AddComponent<CapsuleCollider>();
			capsule.enabled = false;
			capsule.radius = .08f;
			capsule.height = .24f;
			capsule.direction = 1;
			Vector3 point = Vector3.zero;
			Vector3 normal = Vector3.zero;
			Collider foot = null;
			Vector3 lowerEndpointOffset = Vector3.zero;
			Collider[] feet = null;
			Collider[] rest = null;

			// Places the foot's lower sphere centre normalDistance from the chosen slope point
			// along its normal, then keeps the head 1.2 above.
			void SetRampFoot(float normalDistance)
			{
				foot.transform.position = point + normal * normalDistance +
					lowerEndpointOffset;
				head.transform.position = foot.transform.position +
					Vector3.up * 1.2f;
				Physics.SyncTransforms();
			}

			bool Validate(out float lift, out string reason)
			{
				return PlacementFootAssist.ValidateFixture(
					candidate,
					feet,
					null,
					rest,
					true,
					true,
					null,
					out lift,
					out reason);
			}

			try
			{
				for (int material = 0; material < 3; material++)
				for (int rotation = 0; rotation < 4; rotation++)
				{
					var materialKind = (BuildMaterial)material;
					string label = materialKind + " ramp r" + rotation;
					var spec = new PieceSpec(
						default(GridCell),
						PieceKind.Ramp,
						rotation,
						materialKind,
						-1,
						false);
					check(SourceBuildingAssets.TryCollision(spec, out Mesh mesh),
						label + " source collision is required");
					owned.Add(mesh);
					candidate.sharedMesh = mesh;
					Physics.SyncTransforms();
					Vector3[] vertices = mesh.vertices;
					int[] indices = mesh.triangles;
					check(TryRampSurface(candidate, out point, out normal),
						label + " must expose a true sloped source triangle with foot clearance");
					for (int footKind = 0; footKind < 2; footKind++)
					{
						string kindName = footKind == 0 ? "sphere" : "capsule";
						sphere.enabled = footKind == 0;
						capsule.enabled = footKind == 1;
						foot = footKind == 0 ? (Collider)sphere : capsule;
						feet = new Collider[] { foot };
						rest = new Collider[] { head };
						// For the capsule the offset is (.24 * .5 - .08) = .04 upward, so its
						// lower hemisphere centre lands where the sphere's centre would be.
						lowerEndpointOffset = footKind == 0
							? Vector3.zero
							: Vector3.up * (capsule.height * .5f - capsule.radius);
						string caseLabel = label + " " + kindName;
						PlacementFootAssist.MaximumLift = .45f;
						// .082 is .002 beyond the .08 radius, so the foot just clears the slope
						// and must not lift.
						SetRampFoot(.082f);
						check(Validate(out float normalLift, out string normalReason) &&
							normalLift == 0f, caseLabel +
							" normal sloped contact must not lift: " + normalReason);
						// .06 leaves about .02 of penetration along the normal, inside the .012 to
						// .035 window.
						SetRampFoot(.06f);
						bool penetrates = Physics.ComputePenetration(
							foot,
							foot.transform.position,
							foot.transform.rotation,
							candidate,
							candidate.transform.position,
							candidate.transform.rotation,
							out Vector3 pushDirection,
							out float pushDistance);
						check(penetrates && pushDistance > .012f &&
							pushDistance < .035f && Vector3.Dot(pushDirection, normal) > .94f,
							caseLabel + " must start with shallow penetration of its derived source slope; depth=" +
							pushDistance.ToString("F4"));
						// A vertical lift must cover about .02 / normal.y, so with normal.y
						// between .3 and .96 that is roughly .021 to .067, inside the .01 to .1
						// window.
						check(Validate(out float lift, out string reason) &&
							lift > .01f && lift < .1f, caseLabel +
							" needs a small upward correction: " + reason);
						bool solved = Physics.ComputePenetration(
							foot,
							foot.transform.position + Vector3.up * lift,
							foot.transform.rotation,
							candidate,
							candidate.transform.position,
							candidate.transform.rotation,
							out _,
							out float solvedDepth);
						check(!solved || solvedDepth <= .004f,
							caseLabel + " solved upward offset must clear the original slope");

						// A zero cap must turn the same overlap into a refusal.
						PlacementFootAssist.MaximumLift = 0f;
						check(!Validate(out _, out _),
							caseLabel + " must refuse overlap with assist disabled");
						PlacementFootAssist.MaximumLift = .45f;
						GameObject ceiling = null;
						try
						{
							ceiling = new GameObject("Ramp foot ceiling fixture");
							// The ceiling's underside is at head + .105, only .005 above the
							// radius-.1 head, which is less than the required lift.
							ceiling.transform.position = head.transform.position +
								Vector3.up * .115f;
							ceiling.AddComponent<BoxCollider>().size =
								new Vector3(.5f, .02f, .5f);
							Physics.SyncTransforms();
							check(!Validate(out _, out _),
								caseLabel + " must refuse upward correction without headroom");
						}
						finally
						{
							if (ceiling != null)
							{
								Collider[] cleanup = ceiling.GetComponents<Collider>();
								for (int item = 0; item < cleanup.Length; item++)
									cleanup[item].enabled = false;
								UnityEngine.Object.DestroyImmediate(ceiling);
							}
						}
						count++;
					}
					check(candidate.sharedMesh == mesh &&
						candidate.enabled && !candidate.convex &&
						Same(vertices, mesh.vertices) &&
						Same(indices, mesh.triangles),
						label + " source mesh, indices and collision flags must remain unchanged");
				}
				return count;
			}
			finally
			{
				capsule.enabled = false;
				UnityEngine.Object.DestroyImmediate(capsule);
				sphere.enabled = true;
			}
		}

		/// <summary>
		/// Picks the largest triangle whose normal.y is between .3 and .96 and whose centroid lies
		/// at least .14 from every edge. A ray cast back along the normal from .5 away must hit it
		/// at distance .5 ± .008 with a matching normal. Returns false when no triangle qualifies.
		/// </summary>
		static bool TryRampSurface(
			MeshCollider source,
			out Vector3 point,
			out Vector3 normal)
		{
			point = normal = Vector3.zero;
			Vector3[] vertices = source.sharedMesh.vertices;
			int[] indices = source.sharedMesh.triangles;
			float bestArea = 0f;
			for (int i = 0; i < indices.Length; i += 3)
			{
				Vector3 a = source.transform.TransformPoint(
					vertices[indices[i]]);
				Vector3 b = source.transform.TransformPoint(
					vertices[indices[i + 1]]);
				Vector3 c = source.transform.TransformPoint(
					vertices[indices[i + 2]]);
				// The cross product's magnitude is twice the triangle's area, and bestArea
				// compares that magnitude directly.
				Vector3 cross = Vector3.Cross(b - a, c - a);
				float magnitude = cross.magnitude;
				if (magnitude < .05f || magnitude <= bestArea)
					continue;
				Vector3 candidateNormal = cross / magnitude;
				if (candidateNormal.y < .3f || candidateNormal.y > .96f)
					continue;
				Vector3 candidatePoint = (a + b + c) / 3f;
				if (SegmentDistance(candidatePoint, a, b) < .14f ||
					SegmentDistance(candidatePoint, b, c) < .14f ||
					SegmentDistance(candidatePoint, c, a) < .14f)
					continue;
				if (!source.Raycast(new Ray(
						candidatePoint + candidateNormal * .5f,
						-candidateNormal), out RaycastHit hit, .8f))
					continue;
				if (Mathf.Abs(hit.distance - .5f) > .008f ||
					Vector3.Dot(hit.normal, candidateNormal) < .94f)
					continue;
				bestArea = magnitude;
				point = candidatePoint;
				normal = candidateNormal;
			}
			return bestArea > 0f;
		}

		/// <summary>
		/// Projects the point onto the line through a and b and clamps to the segment. For point
		/// (0,1,0) with a (0,0,0) and b (2,0,0), the amount is 0 and the distance is 1.
		/// </summary>
		static float SegmentDistance(
			Vector3 point, Vector3 a, Vector3 b)
		{
			Vector3 segment = b - a;
			float amount = Mathf.Clamp01(
				Vector3.Dot(point - a, segment) / segment.sqrMagnitude);
			return Vector3.Distance(point, a + segment * amount);
		}

		/// <summary>
		/// Runs the same foot-versus-candidate penetration test with the candidate enabled and
		/// active, then disabled, then with its GameObject inactive. Returns the three results as
		/// text and restores the candidate's prior state.
		/// </summary>
		static string QueryVariants(MeshCollider candidate, Collider foot)
		{
			bool OriginalOrderFootPushesCandidate()
			{
				return Physics.ComputePenetration(
					foot,
					foot.transform.position,
					foot.transform.rotation,
					candidate,
					candidate.transform.position,
					candidate.transform.rotation,
					out _,
					out _);
			}

			bool wasEnabled = candidate.enabled;
			bool wasActive = candidate.gameObject.activeSelf;
			try
			{
				candidate.gameObject.SetActive(true);
				candidate.enabled = true;
				Physics.SyncTransforms();
				bool active =
					OriginalOrderFootPushesCandidate();
				candidate.enabled = false;
				Physics.SyncTransforms();
				bool disabled =
					OriginalOrderFootPushesCandidate();
				candidate.gameObject.SetActive(false);
				Physics.SyncTransforms();
				bool inactive =
					OriginalOrderFootPushesCandidate();
				return "query variants active=" + active +
					", disabled=" + disabled + ", inactive=" + inactive;
			}
			finally
			{
				candidate.gameObject.SetActive(wasActive);
				candidate.enabled = wasEnabled;
				Physics.SyncTransforms();
			}
		}

		/// <summary>
		/// Copies Unity's built-in cube mesh, whose vertices lie at ±.5, then scales it to max -
		/// min and moves it to the midpoint. For example, min (-1,-.12,-1) and max (1,.12,1) map
		/// (.5,.5,.5) to (1,.12,1).
		/// </summary>
		static Mesh BoxMesh(Vector3 min, Vector3 max)
		{
			GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
			Mesh mesh = UnityEngine.Object.Instantiate(
				primitive.GetComponent<MeshFilter>().sharedMesh);
			UnityEngine.Object.DestroyImmediate(primitive);
			Vector3[] vertices = mesh.vertices;
			for (int i = 0; i < vertices.Length; i++)
				vertices[i] = ((min + max) * .5f) + Vector3.Scale(
					vertices[i], max - min);
			mesh.vertices = vertices;
			mesh.RecalculateBounds();
			return mesh;
		}

		/// <summary>
		/// Four .24-thick slabs surround a square hole of half-width halfHole: two full-depth slabs
		/// at the sides and two between them in front and behind.
		/// </summary>
		static Mesh RingMesh(float halfHole)
		{
			Mesh[] parts =
			{
				BoxMesh(new Vector3(-1f, -.12f, -1f), new Vector3(
					-halfHole, .12f, 1f)),
				BoxMesh(new Vector3(halfHole, -.12f, -1f), new Vector3(
					1f, .12f, 1f)),
				BoxMesh(new Vector3(-halfHole, -.12f, -1f), new Vector3(
					halfHole, .12f, -halfHole)),
				BoxMesh(new Vector3(-halfHole, -.12f, halfHole), new Vector3(
					halfHole, .12f, 1f))
			};
			try
			{
				var combinedVertices = new List<Vector3>();
				var combinedTriangles = new List<int>();
				foreach (Mesh part in parts)
				{
					// Each part's indices are shifted by the vertex count already merged, so they
					// point at that part's own vertices.
					int offset = combinedVertices.Count;
					combinedVertices.AddRange(part.vertices);
					foreach (int index in part.triangles)
						combinedTriangles.Add(offset + index);
				}
				var destination = new Mesh();
				destination.SetVertices(combinedVertices);
				destination.SetTriangles(combinedTriangles, 0);
				destination.RecalculateBounds();
				return destination;
			}
			finally
			{
				foreach (Mesh part in parts)
					UnityEngine.Object.DestroyImmediate(part);
			}
		}

		/// <summary>
		/// Components are compared with float.Equals, so any change at all counts as a difference,
		/// unlike Vector3's ==, which tolerates tiny differences.
		/// </summary>
		static bool Same(Vector3[] a, Vector3[] b)
		{
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (!a[i].x.Equals(b[i].x) ||
					!a[i].y.Equals(b[i].y) ||
					!a[i].z.Equals(b[i].z))
					return false;
			return true;
		}

		static bool Same(int[] a, int[] b)
		{
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		/// <summary>
		/// Count includes passing assertions. The first false value throws, so no later check runs.
		/// </summary>
		private sealed class Checks
		{
			public int Count;

			public void Assert(bool value, string message)
			{
				Count++;
				if (!value)
					throw new InvalidOperationException(
						"Placement foot fixture: " + message);
			}
		}
	}
}
