/*
 * Draws a square line grid with immediate-mode GL after the camera it sits on has rendered.
 * On/off, spacing, color and plane come from static settings that every instance shares.
 */
using System;
using UnityEngine;

namespace StandaloneEditor
{
  public class GridDrawer : MonoBehaviour
  {
    public enum Plane
    {
      XY,
      XZ,
    }

    public const float MIN_GRID_SIZE = 0.1f;
    public const float MAX_GRID_SIZE = 1f;

    public static bool GridOverlay = true;
    public static float GridSize = 0.5f;
    public static Color GridColor = Color.green;
    public static Plane GridPlane = Plane.XZ;
    public static readonly Range GridSizeRange = new Range(MIN_GRID_SIZE, MAX_GRID_SIZE);

    private Material mLineMat;

    private void OnPostRender()
    {
      if (GridOverlay)
        DrawGrid();
    }

    private void DrawGrid()
    {
      // The line material is created once, on the first draw, and then reused.
      if (!mLineMat)
        mLineMat = new Material(Shader.Find("Vertex Color Unlit"));

      mLineMat.SetPass(0);
      GL.Begin(GL.LINES);
      GL.Color(GridColor);

      // The grid spans 10 / GridSize units, so finer spacing also widens it. GridSize 0.5 gives
      // lines from -10 to 10, 41 each way; 0.1 gives -50 to 50, with up to 1001 each way.
      float maxLine = 10f / GridSize;
      float halfLine = maxLine / 2f;
      switch (GridPlane)
      {
        case Plane.XZ:
          // Draw lines along X axis
          for (float z = -halfLine; z <= halfLine; z += GridSize)
          {
            // In GL.LINES mode, each pair of vertices makes one line.
            GL.Vertex3(-halfLine, 0f, z);
            GL.Vertex3(halfLine, 0f, z);
          }

          // Draw lines along Z axis
          for (float x = -halfLine; x <= halfLine; x += GridSize)
          {
            GL.Vertex3(x, 0f, -halfLine);
            GL.Vertex3(x, 0f, halfLine);
          }
          break;
        case Plane.XY:
          // Draw lines along X axis
          for (float y = -halfLine; y <= halfLine; y += GridSize)
          {
            GL.Vertex3(-halfLine, y, 0f);
            GL.Vertex3(halfLine, y, 0f);
          }

          // Draw lines along Y axis
          for (float x = -halfLine; x <= halfLine; x += GridSize)
          {
            GL.Vertex3(x, -halfLine, 0f);
            GL.Vertex3(x, halfLine, 0f);
          }
          break;
      }

      GL.End();
    }
  }
}
