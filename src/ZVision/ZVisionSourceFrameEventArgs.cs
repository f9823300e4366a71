/*
 * Carries one captured Bitmap frame to event subscribers.
 */
using System;
using System.Security.Cryptography;
using System.Drawing;
using System.Text.Json;
using AForge.Video;
using AForge.Video.DirectShow;
using Ralmenix.Shared;

namespace ZVision
{
    internal sealed class ZVisionSourceFrameEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the given bitmap reference as-is, without copying it.
        /// </summary>
        public ZVisionSourceFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        public Bitmap Frame { get; }
    }
}
