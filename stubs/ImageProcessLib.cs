// Stand-in for the image processing COM library (ImageProcessLib): images opened from a stream, with
// operations (resize, orientation, rotate/flip) and export options that are kept; the export hands back
// the source's bytes without processing them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using NMCoFoundationLib;

namespace ImageProcessLib
{
    public enum ImageProcess_ImageFormat
    {
        ImageProcess_ImageFormat_JPEG,
    }

    public enum ImageProcess_ResizeMode
    {
        ImageProcess_ResizeMode_Crop,
    }

    public struct tagSIZE
    {
        public int cx;
        public int cy;
    }

    public interface INMImageOperation
    {
    }

    public interface INMImageOperationResize : INMImageOperation
    {
        ImageProcess_ResizeMode ResizeMode { get; set; }
        bool KeepAspectRatio { get; set; }
        bool CropToAspectRatio { get; set; }
        tagSIZE Resolution { get; set; }
    }

    public interface INMImageOperationOrientation : INMImageOperation
    {
        bool AutoOrientation { get; set; }
    }

    public interface INMImageOperationRotateFlip : INMImageOperation
    {
        /// <summary>In radians.</summary>
        double RotateDegree { get; set; }
    }

    public interface INMImageOperationList
    {
        void AddOperation(INMImageOperation operation);
    }

    public interface INMImageOption
    {
        double JPEGQuality { get; set; }
    }

    public interface INMImageOption2 : INMImageOption
    {
        bool AllowExifDataTransfer { get; set; }
        bool ForceUpdatePanoramaXMP { get; set; }
        bool JPEGPreferLossless { get; set; }
    }

    public interface INMImageManager
    {
        object Option { get; }
        INMImageOperationList OperationList { get; }
        void ExportTo(ImageProcess_ImageFormat format, IStream target);
    }

    public interface INMImageFactory2
    {
        void OpenImage(object reserved, IStream source, int flags, out int frameCount, out INMImageManager imageManager);
    }

    public interface INMImageOperationFactory
    {
        /// <summary>An operation by id: "Image.Operation.Resize...", "...Orientation..." or "...Rotate.Flip...".</summary>
        object CreateOperation(string operationId);
    }

    public interface ImageOperationFactory : INMImageOperationFactory
    {
    }

    public class ImageFactoryClass : INMImageFactory2
    {
        /// <summary>Reads the whole source; an image has one frame here.</summary>
        public void OpenImage(object reserved, IStream source, int flags, out int frameCount, out INMImageManager imageManager)
        {
            frameCount = 1;
            imageManager = new ImageManagerClass(ComStream.ReadAll(source));
        }
    }

    /// <summary>An open image: its operations in the order added, and its export options.</summary>
    public class ImageManagerClass : INMImageManager, INMImageOperationList, INMImageOption2
    {
        private readonly byte[] source;

        public ImageManagerClass(byte[] source)
        {
            this.source = source;
        }

        public List<INMImageOperation> Operations { get; } = new List<INMImageOperation>();

        public object Option
        {
            get { return this; }
        }

        public INMImageOperationList OperationList
        {
            get { return this; }
        }

        public double JPEGQuality { get; set; }
        public bool AllowExifDataTransfer { get; set; }
        public bool ForceUpdatePanoramaXMP { get; set; }
        public bool JPEGPreferLossless { get; set; }

        public void AddOperation(INMImageOperation operation)
        {
            Operations.Add(operation);
        }

        public void ExportTo(ImageProcess_ImageFormat format, IStream target)
        {
            ComStream.WriteAll(target, source);
        }
    }

    public class ImageOperationFactoryClass : ImageOperationFactory
    {
        public object CreateOperation(string operationId)
        {
            if (operationId.StartsWith("Image.Operation.Resize.", StringComparison.Ordinal))
            {
                return new ImageOperationResizeClass();
            }
            if (operationId.StartsWith("Image.Operation.Orientation.", StringComparison.Ordinal))
            {
                return new ImageOperationOrientationClass();
            }
            if (operationId.StartsWith("Image.Operation.Rotate.Flip.", StringComparison.Ordinal))
            {
                return new ImageOperationRotateFlipClass();
            }
            throw new ArgumentException("Unknown image operation " + operationId, "operationId");
        }
    }

    public class ImageOperationResizeClass : INMImageOperationResize
    {
        public ImageProcess_ResizeMode ResizeMode { get; set; }
        public bool KeepAspectRatio { get; set; }
        public bool CropToAspectRatio { get; set; }
        public tagSIZE Resolution { get; set; }
    }

    public class ImageOperationOrientationClass : INMImageOperationOrientation
    {
        public bool AutoOrientation { get; set; }
    }

    public class ImageOperationRotateFlipClass : INMImageOperationRotateFlip
    {
        public double RotateDegree { get; set; }
    }
}
