using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	public class JsonTests : GameTest
	{
		[Fact]
		public void JSONUtilsReadsValuesWithDefaults()
		{
			var json = new JSONObject("{\"name\":\"Bolt\",\"mass\":2.5,\"color\":\"#FF000080\",\"pos\":{\"x\":1,\"Y\":2}}", false);

			Assert.Equal("Bolt", json.Get("name", ""));
			Assert.Equal(2.5f, json.Get("mass", 0f));
			Assert.Equal(3, json.Get("missing", 3));
			Assert.Equal(new Color32(255, 0, 0, 128), JSONUtils.ReadColor32(json["color"]));
			Assert.Equal(new Vector3(1, 2, 0), JSONUtils.ReadVector3(json["pos"]));
		}

		[Fact]
		public void JSONUtilsWritesWhatItReads()
		{
			var t = new GameObject("Piece").transform;
			t.position = new Vector3(1, 2, 3);
			t.eulerAngles = new Vector3(0, 90, 0);
			JSONObject written = new JSONObject(JSONUtils.WriteTransform(t).ToString(), false);

			var copy = new GameObject("Copy").transform;
			JSONUtils.ReadTransform(written, ref copy);

			Assert.Equal(t.position, copy.position);
			Assert.Equal(90f, copy.eulerAngles.y, 3);
		}
	}
}
