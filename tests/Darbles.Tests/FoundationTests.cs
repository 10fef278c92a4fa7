using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	public class FoundationTests : GameTest
	{
		[Fact]
		public void DebugWritesTimeLineFileAndMethod_AndItsSettingsDropThem()
		{
			global::Debug.Log("hello");
			Assert.Matches(@"^\d+:\d+:\d+ \(\d+\): FoundationTests\.DebugWritesTimeLineFileAndMethod_AndItsSettingsDropThem\(\) => hello$", Log.Last());

			global::Debug.ShowTime = false;
			global::Debug.ShowLine = false;
			global::Debug.LogWarning("careful");
			Assert.Equal("FoundationTests.DebugWritesTimeLineFileAndMethod_AndItsSettingsDropThem() => careful", Log.Last());

			global::Debug.ShowFile = false;
			global::Debug.ShowMethod = false;
			global::Debug.LogError("plain");
			Assert.Equal("plain", Log.Last());
			global::Debug.ShowTime = global::Debug.ShowLine = global::Debug.ShowFile = global::Debug.ShowMethod = true;
		}

		[Fact]
		public void ExtensionsGiveTheirResults()
		{
			Assert.Equal(new Color32(0x12, 0x34, 0x56, 255), (Color32)"#123456".Parse(Color.white));
			Assert.Equal(7, "7".Parse(0));
			Assert.Equal(3, "x".Parse(3));
			Assert.Equal(2.5f, 2.4f.Round(0.5f));
			Assert.Equal(1000L, new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc).TimeStamp());
			var list = new List<int> { 5, 1, 4, 2, 3 };
			list.QSort();
			Assert.Equal(new[] { 1, 2, 3, 4, 5 }, list);
			Assert.Equal(DayOfWeek.Tuesday, 2.FindEnum(DayOfWeek.Sunday));
			Assert.Equal(DayOfWeek.Sunday, 9.FindEnum(DayOfWeek.Sunday));
		}

		[Fact]
		public void BadColourTextKeepsTheDefaultAndWarns()
		{
			Assert.Equal(new Color32(0xAB, 255, 255, 255), (Color32)"ABzz".Parse(Color.white));
			Assert.Contains(Log, l => l.Contains("Exception parsing color string: ABzz"));
		}

		static Rigidbody Darble(Vector3 position)
		{
			var go = new GameObject("Darble", typeof(SphereCollider), typeof(Rigidbody)) { tag = "Darble" };
			go.transform.position = position;
			go.GetComponent<Rigidbody>().useGravity = false;
			go.GetComponent<SphereCollider>().radius = 0.5f;
			return go.GetComponent<Rigidbody>();
		}

		[Fact]
		public void TreadmillPushesADarbleOnIt()
		{
			var treadmill = new GameObject("Treadmill", typeof(BoxCollider), typeof(Treadmill));
			treadmill.GetComponent<BoxCollider>().isTrigger = true;
			treadmill.GetComponent<BoxCollider>().size = new Vector3(2, 1, 2);
			treadmill.GetComponent<Treadmill>().Overlays = new GameObject[0];
			Rigidbody darble = Darble(Vector3.zero);

			Frames(5);

			Assert.True(darble.velocity.z > 10f);
			Assert.True(darble.position.z > 0.1f);
		}

		[Fact]
		public void MagnetPullsAndPushes()
		{
			var magnet = new GameObject("Magnet", typeof(Magnet));
			new GameObject("Sphere").transform.SetParent(magnet.transform);
			Rigidbody darble = Darble(new Vector3(1, 0, 0));
			darble.velocity = new Vector3(0, 0, 1);

			Frames(10);
			Assert.True(darble.velocity.x < 0f);

			magnet.GetComponent<Magnet>().Attract = false;
			darble.velocity = new Vector3(0, 0, 1);
			Frames(10);
			Assert.True(darble.velocity.x > 0f);
		}

		[Fact]
		public void SpinnerTurnsADarbleAlongItsFacing()
		{
			var spinner = new GameObject("Spinner", typeof(BoxCollider), typeof(Spinner));
			spinner.GetComponent<BoxCollider>().isTrigger = true;
			spinner.transform.eulerAngles = new Vector3(0, 90, 0);
			Rigidbody darble = Darble(new Vector3(0, 0, 2));
			darble.velocity = new Vector3(0, 0, -5);

			Frames(20);

			Assert.True(darble.velocity.x < -4f);
		}

		[Fact]
		public void CToolsDivisorsAndPolygons_AZeroDivisorAndTheZAxisPlane()
		{
			Assert.Equal(6, CTools.GetGCD(0, 6));
			Assert.Equal(0, CTools.GetLCM(0, 0));
			Assert.Equal(12, CTools.GetLCM(4, 6));

			Func<float, float, List<Vector2>> square = (x, y) => new List<Vector2> { new Vector2(x, y), new Vector2(x + 1, y), new Vector2(x + 1, y + 1), new Vector2(x, y + 1) };
			Assert.False(CTools.DoesPolyIntersect(square(10, 0), square(12, 0)));
			Assert.True(CTools.DoesPolyIntersect(square(10, 0), square(10.5f, 0.5f)));

			foreach (Type shape in new[] { typeof(SphereCollider), typeof(CapsuleCollider) })
			{
				List<Vector3> circle = CTools.GetPolyVertices((Collider)new GameObject("Round", shape).GetComponent(shape), Vector3.forward, 4u);
				Assert.All(circle, v => Assert.Equal(0f, v.z, 3));
				Assert.Contains(circle, v => v.y > 0.4f);
			}

			var mesh = new GameObject("Mesh", typeof(MeshCollider));
			mesh.transform.position = new Vector3(5, 0, 0);
			mesh.GetComponent<MeshCollider>().sharedMesh = new Mesh();
			Assert.All(CTools.GetPolyVertices(mesh.GetComponent<MeshCollider>(), Vector3.up), v => Assert.Equal(new Vector3(5, 0, 0), v));
		}
	}
}
