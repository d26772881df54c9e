// Stand-in for the ArduinoUploader package (not served), a device flasher: it checks the firmware
// file and the board's serial port, writes nothing to the board and throws an IOException saying
// that no board answered, so the caller shows its upload failure.
using System;
using System.IO;
using System.IO.Ports;
using ArduinoUploader.Hardware;

namespace ArduinoUploader.Hardware
{
    public enum ArduinoModel { Mega2560, NanoR2, UnoR3 }
}

namespace ArduinoUploader
{
    public interface IArduinoUploaderLogger
    {
        void Error(string message, Exception exception);
        void Warn(string message);
        void Info(string message);
        void Debug(string message);
        void Trace(string message);
    }

    public class ArduinoSketchUploaderOptions
    {
        public string FileName { get; set; }
        public string PortName { get; set; }
        public ArduinoModel ArduinoModel { get; set; }
    }

    public class ArduinoSketchUploader
    {
        private readonly ArduinoSketchUploaderOptions options;
        private readonly IArduinoUploaderLogger logger;
        private readonly IProgress<double> progress;

        public ArduinoSketchUploader(ArduinoSketchUploaderOptions options, IArduinoUploaderLogger logger = null, IProgress<double> progress = null)
        {
            this.options = options;
            this.logger = logger;
            this.progress = progress;
        }

        public void UploadSketch()
        {
            if (!File.Exists(options.FileName)) throw new FileNotFoundException(options.FileName);
            progress?.Report(0);
            using (var port = new SerialPort(options.PortName)) { port.Open(); }
            logger?.Info(options.ArduinoModel + " " + options.PortName);
            throw new IOException("No " + options.ArduinoModel + " board answered on " + options.PortName + " (stand-in flasher: nothing written).");
        }
    }
}
