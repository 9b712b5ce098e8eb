/*
 * Contracts between the toolkit's parts: image-target detection, tap and screen-position placement
 * on floors and walls, room-scan frame sources with their diagnostics, and sinks that receive room
 * meshes and row runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Disposable, so the owner must release the detector when done. Detect takes a byte buffer
    /// with its width and height plus camera intrinsics.
    /// </summary>
    public interface IImageTargetDetector : IDisposable
    {
        IReadOnlyList<string> SetTargets(IReadOnlyList<DetectorTarget> targets);
        IReadOnlyList<ImageDetection> Detect(byte[] gray, int width, int height, CameraIntrinsics intrinsics);
    }

    public interface IPlacementSurface
    {
        bool TryGetPose(Vector2 screenPosition, out Pose pose);
    }

    internal interface IRoomModelSink
    {
        bool WantsOccluders { get; }
        void Show(int levelId, SurfaceMeshData data);
        void Place(int levelId, in LevelPlacement placement);
        void ShowObstacles(ObstacleMeshData data);
        void ShowWalls(ObstacleMeshData data, float floorHeight);
        void Keep(ICollection<int> levelIds);
    }

    /// <summary>
    /// Receives one run per call, given as a row index and the first and last index of the run
    /// within that row.
    /// </summary>
    internal interface IRowSink
    {
        void AddRun(int row, int first, int last);
    }

    /// <summary>
    /// Begin and End bracket a reading session. TryReadFrame fills a frame the caller supplies and
    /// returns whether that frame holds data.
    /// </summary>
    public interface IScanFrameSource
    {
        bool IsPrecise { get; }
        bool IsAvailable { get; }
        void Begin();
        void End();
        bool TryReadFrame(ScanFrame frame);
    }

    internal interface IScanSourceDiagnostics
    {
        MappingState Mapping { get; }
        float DepthLagMs { get; }
        int DepthWidth { get; }
        int DepthHeight { get; }
        float ConfidentRatio { get; }
        float CaptureMs { get; }
        float MappingError(int candidate);
        event Action MappingChanged;
    }

    /// <summary>
    /// WantsTap lets a handler say whether it currently takes taps before OnTap is called.
    /// </summary>
    public interface ITapHandler
    {
        bool WantsTap { get; }
        void OnTap(Vector2 screenPosition);
    }

    public interface IWallPlacementSurface
    {
        bool TryGetWallPose(Vector2 screenPosition, out Pose pose);
    }
}
