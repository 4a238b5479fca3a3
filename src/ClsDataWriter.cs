/*
 * Writes camera frames to disk on a background thread: one CSV per kept frame, and optionally a
 * 48-bit bitmap beside it. Callers push frames through LogData, which enqueues them under a lock
 * and enforces an optional frame limit. The worker loop dequeues frames, keeps every _decimate-th
 * one and writes its files. The queue, the counters and the _stopLogging and _writerDone flags are
 * shared between the caller's thread and the worker. Stop ends logging: it blocks until the queue
 * drains or the worker has ended, then cancels the worker and waits for it to exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace uBolometerDLL
{
    /// <summary>
    /// The constructor starts the worker, so LogData can be called as soon as the object exists;
    /// Stop, or the finalizer, ends it.
    /// </summary>
    public class ClsDataWriter
    {
        private readonly BackgroundWorker _logWriter;
        private StreamWriter _outFile;
        /// <summary>
        /// Shared with the worker thread; Enqueue and Dequeue run under a lock on the queue itself,
        /// while Count is read without one.
        /// </summary>
        private readonly Queue<FrameData> _dataQueue;
        private string _logFolder = "";
        /// <summary>
        /// Set when the worker loop exits and again when the worker completes; Stop spins on it.
        /// </summary>
        private bool _writerDone;
        /// <summary>
        /// Counts written CSV files and supplies the frame number in file names, so the first file
        /// is numbered 1.
        /// </summary>
        private int _framesLogged;
        /// <summary>
        /// Counts frames accepted by LogData and is compared against _framesToLog.
        /// </summary>
        private int _framesIn;
        /// <summary>
        /// Zero means no limit; only one-cycle mode in the constructor sets it.
        /// </summary>
        private readonly int _framesToLog;
        /// <summary>
        /// Once true, LogData accepts no more frames; nothing clears it, so a writer cannot be
        /// restarted.
        /// </summary>
        private bool _stopLogging;
        private readonly bool _logColour;
        private readonly bool _logBitmap;
        private readonly int _logScale;
        private readonly int _logOffset;
        private readonly string _filePrefix;
        /// <summary>
        /// One frame in every _decimate dequeued is written; 0 or 1 keeps every frame.
        /// </summary>
        private readonly int _decimate;
        private int _decimateCounter;


        /// <summary>
        /// Starts the background writer immediately. Each writer keeps its own folder.
        /// </summary>
        public ClsDataWriter(string folder, CardProperties cp, bool oneCycle, bool logBitmap, bool logColour, int offset, int scale, string filePrefix, int logDecimate)
        {
            
            _logFolder = folder;
            _writerDone = false;
            _framesLogged = 0;
            _stopLogging = false;
            _logColour = logColour;
            _logScale = scale;
            _logOffset = offset;
            _logBitmap = logBitmap;
            _framesToLog = 0;
            _filePrefix = filePrefix;
            _decimate = logDecimate;
            _decimateCounter = 0;

            if (oneCycle)
            {
                // The cast drops any fraction; for example (0.5 + 10) * 2 gives 21 frames. A
                // result of 0 behaves like unlimited logging.
                _framesToLog = (int) ((cp.DetectorConfig.EmitterDutyCycle + cp.DetectorConfig.EmitterFrequency) *
                                      cp.DetectorConfig.GrabTime);
            }

            try
            {
                _dataQueue = new Queue<FrameData>();
            }
            catch (Exception)
            {
                throw new Exception(EnErrorCodes.ErrFileError.ToString());
            }


            Console.WriteLine(@"Logging " + (_framesToLog > 0 ? _framesToLog.ToString() : "all") + @" Frames to " + folder);
            // Progress reporting is enabled, but its handler does nothing.
            _logWriter = new BackgroundWorker {WorkerSupportsCancellation = true, WorkerReportsProgress = true};
            _logWriter.DoWork += LogWriter_DoWork;
            _logWriter.ProgressChanged += LogWriter_ProgressChanged;
            _logWriter.RunWorkerCompleted += LogWriter_RunWorkerCompleted;
            _logWriter.RunWorkerAsync();
        }

        private void LogWriter_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This covers a DoWork that ends by throwing, which skips the assignment at its end.
            _writerDone = true;
        }

        private void LogWriter_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        private void LogWriter_DoWork(object sender, DoWorkEventArgs e)
        {
            var bgw = (BackgroundWorker) sender;

            // Polls the queue until CancelAsync is called; a cancel is seen only between frames,
            // so a frame being written is finished first.
            while (!bgw.CancellationPending)
            {
                // Count is read outside the lock; the dequeue below is the only removal, so a
                // nonzero count stays nonzero until it runs.
                if (_dataQueue != null && _dataQueue.Count > 0)
                {
                        FrameData frame;
                        lock (_dataQueue)
                        {
                            frame = _dataQueue.Dequeue();
                        }
                        // Frames that are not kept are still dequeued and discarded. With
                        // _decimate 3 the counter reaches 3 on the third, sixth and ninth frames,
                        // and only those are written.
                        _decimateCounter++;
                        if (_decimateCounter >= _decimate)
                        {
                            _decimateCounter = 0;
                            var f = frame;
                            // Path without an extension, shared by the CSV and the bitmap; with
                            // prefix "Run", the first kept frame becomes RunFrame_1 in the log
                            // folder.
                            var filePrefix = _logFolder + "\\" + _filePrefix + "Frame_" + (_framesLogged + 1);


                            var serializer = new JavaScriptSerializer();
                            if (serializer != null)
                            {
                                serializer.MaxJsonLength = 10000000;
                                // Exceptions here, such as a missing folder, are not caught, so
                                // they end the worker loop.
                                _outFile = new StreamWriter(filePrefix + ".csv", false);

                                var sb = new StringBuilder();
                                f.Data = null;
                                // The first line holds the JSON of f after its Data is cleared;
                                // MaxJsonLength above caps the length of that text.
                                sb.AppendLine(serializer.Serialize(f));

                                // Each row of Data, taken by the first index, becomes one line of
                                // comma-separated values in column order.
                                for (var j = 0; j < frame.Data.GetUpperBound(0) + 1; j++)
                                {
                                    sb.Append(frame.Data[j, 0]);
                                    for (var i = 1; i < frame.Data.GetUpperBound(1) + 1; i++)
                                    {
                                        sb.Append("," + frame.Data[j, i]);
                                    }
                                    sb.AppendLine("");
                                }

                                _outFile.Write(sb.ToString());
                                // Incremented before the bitmap is written, so the bitmap reuses
                                // the name computed from the old count.
                                _framesLogged++;
                                _outFile.Close();
                            }

                            if (_logBitmap)
                            {
                                var max = 0;
                                var min = 0xffffff;
                                var h = frame.Data.GetUpperBound(0) + 1;
                                var w = frame.Data.GetUpperBound(1) + 1;
                                var rect = new Rectangle(0, 0, w, h);
                                // 48 bits per pixel means three 16-bit channels, 6 bytes per
                                // pixel, with each row padded to bmpData.Stride bytes.
                                var btmp = new Bitmap(w, h, PixelFormat.Format48bppRgb);

                                var bmpData = btmp.LockBits(rect, ImageLockMode.ReadWrite, btmp.PixelFormat);
                                var rgbValues = new byte[bmpData.Stride * h];
                                // Grey staging buffer holding three equal 16-bit channels per
                                // pixel, copied into rgbValues after the loop.
                                var bmap = new short[h, w * 3];

                                for (var j = 0; j < h; j++)
                                {
                                    for (var i = 0; i < w; i++)
                                    {
                                        // Pixel values are negated before any mapping.
                                        var v = -frame.Data[j, i];
                                        if (v > max) max = v;
                                        if (v < min) min = v;
                                        
                                        if (_logColour)
                                        {
                                            // Offset, then scale, then a clamp to the signed
                                            // 16-bit range and a shift to 0..65535; with offset
                                            // 100, scale 2 and a value of 150, v becomes 100 and
                                            // then 32868.
                                            v -= _logOffset;
                                            v *= _logScale;
                                            if (v < -32768) v = -32768;
                                            if (v > 32767) v = 32767;
                                            v += 32768;

                                            // Splits 0..65535 into 256 palette steps of 257, since
                                            // 255 * 257 = 65535; 32868 gives entry 127.
                                            var idx = v / 257;

                                            var rr = ClsUtils.HotIron[idx][0];
                                            var gg = ClsUtils.HotIron[idx][1];
                                            var bb = ClsUtils.HotIron[idx][2];

                                            ushort red, green, blue;

                                            // interpolate
                                            if (idx < 255)
                                            {
                                                // Each channel moves linearly toward the next
                                                // palette entry by the fraction (v - idx*257)/257,
                                                // then is widened to 16 bits by 257. With v 642, idx
                                                // is 2; for a red going from 10 to 20, q is 128/257
                                                // times 10, about 4.98, and red is (ushort)(257 *
                                                // 14.98), 3849.
                                                var m = ClsUtils.HotIron[idx + 1][0] - rr;
                                                var d = idx * 257;
                                                var q = (v - d) / 257f;
                                                q *= m;
                                                red = (ushort)(257 * (q + rr));

                                                m = ClsUtils.HotIron[idx + 1][1] - gg;
                                                d = idx * 257;
                                                q = (v - d) / 257f;
                                                q *= m;
                                                green = (ushort)(257 * (q + gg));

                                                m = ClsUtils.HotIron[idx + 1][2] - bb;
                                                d = idx * 257;
                                                q = (v - d) / 257f;
                                                q *= m;
                                                blue = (ushort)(257 * (q + bb));
                                            }
                                            else
                                            {
                                                // Only v 65535 reaches entry 255, which has no next
                                                // entry to blend toward.
                                                red = (ushort)(rr * 257);
                                                blue = (ushort)(bb * 257);
                                                green = (ushort)(gg * 257);
                                            }

                                            // Each pixel takes 6 bytes in blue, green, red order,
                                            // with every channel written low byte first.
                                            rgbValues[j * bmpData.Stride + i * 6 + 1] = (byte)(blue >> 8);
                                            rgbValues[j * bmpData.Stride + i * 6 + 0] = (byte)(blue);

                                            rgbValues[j * bmpData.Stride + i * 6 + 3] = (byte)(green >> 8);
                                            rgbValues[j * bmpData.Stride + i * 6 + 2] = (byte)(green);

                                            rgbValues[j * bmpData.Stride + i * 6 + 5] = (byte)(red >> 8);
                                            rgbValues[j * bmpData.Stride + i * 6 + 4] = (byte)(red);
                                        }

                                        else
                                        {
                                            // With scale 1 and offset 0 the clamp is skipped, so a
                                            // value outside -32768..32767 wraps in the short cast
                                            // below.
                                            if (_logScale != 1 || _logOffset != 0)
                                            {
                                                v -= _logOffset;
                                                v *= _logScale;
                                                if (v < -32768) v = -32768;
                                                if (v > 32767) v = 32767;
                                            }
                                            // The short keeps the bit pattern of the 0..65535
                                            // value; 65535 is stored as -1, whose bytes are 0xFF
                                            // 0xFF.
                                            bmap[j, i * 3] = (short)(v + 32768);
                                            bmap[j, i * 3 + 1] = (short)(v + 32768);
                                            bmap[j, i * 3 + 2] = (short)(v + 32768);
                                        }
                                    }
                                }

                                if (!_logColour)
                                {
                                    // The grey buffer is copied one row of w * 6 bytes at a
                                    // time, each row starting at its stride.
                                    for (var j = 0; j < h; j++)
                                        Buffer.BlockCopy(bmap, j * w * 6, rgbValues, j * bmpData.Stride, w * 6);
                                }

                                // Copy the RGB values back to the bitmap
                                Marshal.Copy(rgbValues, 0, bmpData.Scan0, rgbValues.Length);
                                // The bits must be unlocked before Save; the lock covers the whole
                                // image.
                                btmp.UnlockBits(bmpData);
                                Thread.Sleep(50);
                                try
                                {
                                    btmp.Save(filePrefix + ".bmp");
                                }
                                catch (Exception ex)
                                {
                                    // A failed bitmap save is only printed; unlike a CSV failure,
                                    // it does not stop the worker.
                                    Console.WriteLine(ex.Message);
                                }
                                btmp.Dispose();
                            }
                        }
                }
                else
                {
                    // Idle back-off while nothing is queued.
                    Thread.Sleep(10);
                }
            }
            Console.WriteLine(@"LogWriter_DoWork done");
            _writerDone = true;
        }

        /// <summary>
        /// Accepts a frame for the worker. Frames past the limit or after Stop are dropped while
        /// still returning ErrNone, so callers can see the drop only through StoppedLogging.
        /// </summary>
        public EnErrorCodes LogData(FrameData newFrame)
        {
            if (_dataQueue == null)
            {
                return EnErrorCodes.ErrLogNotStarted;
            }


            if (_stopLogging) return EnErrorCodes.ErrNone;
            // With _framesToLog 3, the first three calls enqueue and the third sets _stopLogging;
            // later calls return at the _stopLogging check above.
            if (!(_framesIn < _framesToLog) && _framesToLog != 0) return EnErrorCodes.ErrNone;
            _framesIn++;
            lock (_dataQueue)
            {
                _dataQueue.Enqueue(newFrame);
            }
                
            if (_framesIn >= _framesToLog && _framesToLog > 0)
                {
                    _stopLogging = true;
                }

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes Stop()
        {
            // Set first, so LogData rejects new frames while the queue drains.
            _stopLogging = true;
            if (_logWriter != null)

            {
                Console.Write(@"Kill Data Writer");
                if (_dataQueue != null)
                {
                    Console.Write(@" Queue left = " + _dataQueue.Count);
                    // Stop blocks until the worker has emptied the queue, so every accepted frame
                    // is written before cancelling. A worker that has ended on an error, such as a
                    // missing folder, leaves the rest of the queue unwritten.
                    while (_dataQueue.Count > 0 && !_writerDone)
                    {
                        // wait for queue to finish on clean exit
                        Thread.Sleep(100);
                    }
                }
                Console.WriteLine(@"");

                // After the drain the worker is cancelled, and this call spins until the worker
                // reports that it has exited.
                _logWriter.CancelAsync();
                while (!_writerDone)
                {
                    Thread.Sleep(10);
                }
            }
            _outFile?.Close();
            return EnErrorCodes.ErrNone;
        }

        public int FramesLogged => _framesLogged;
        /// <summary>
        /// Reads Count without the queue lock.
        /// </summary>
        public int FramesPending => _dataQueue?.Count ?? 0;
        public bool StoppedLogging => _stopLogging;
        public int FramesToLog => _framesToLog;

        ~ClsDataWriter()
        {
            // Runs on the finalizer thread and may block there until the worker finishes.
            Stop();
        }
    }
}
