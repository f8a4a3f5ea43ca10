/*
 * Wraps a SerialPort so a caller can send text commands and collect replies. A nested builder
 * gathers port settings with defaults and passes them to the private constructor. Connect opens
 * the port and hooks the data-received handler, which signals an auto-reset event whenever
 * characters arrive. ExecuteCommand clears the buffers and that event before writing, and
 * ReadCommand then waits on the event and drains the buffer once per signal, so Connect must run
 * before either. Failures are rethrown as ComConnectionException carrying the original message.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Management;

namespace NetSerialWrapper
{
    public class ComConnection
    {
        /// <summary>
        /// Set only by the constructor, so every method works on the same port across Connect and
        /// Close cycles.
        /// </summary>
        private SerialPort serialPort;
        /// <summary>
        /// Links the event thread and the reader: the handler sets it and ReadCommand waits on it.
        /// Being auto-reset, it releases one wait per Set, and several Sets before a wait merge
        /// into one.
        /// </summary>
        private AutoResetEvent receiveNowEvent;

        private ComConnection(string portName, int baudrate, Parity parity,
            Handshake handshake, int dataBits, StopBits stopBits, bool rtsEnable,
            bool dtrEnable, int readTimeout, int writeTimeout)
        {
            serialPort = new SerialPort();
            // The second argument makes decoding throw on malformed UTF-8 bytes, so ReadExisting
            // can fail, and that failure reaches callers as ComConnectionException.
            serialPort.Encoding = new UTF8Encoding(true, true);
            serialPort.PortName = portName;
            serialPort.BaudRate = baudrate;
            serialPort.Parity = parity;
            serialPort.Handshake = handshake;
            serialPort.DataBits = dataBits;
            serialPort.StopBits = stopBits;
            serialPort.RtsEnable = rtsEnable;
            serialPort.DtrEnable = dtrEnable;
            // ReadCommand also uses this value as its wait on the receive event, not only for
            // SerialPort's own reads.
            serialPort.ReadTimeout = readTimeout;
            serialPort.WriteTimeout = writeTimeout;
        }



        /// <summary>
        /// Defaults give 8 data bits, no parity, one stop bit, no handshake, RTS and DTR on, and
        /// 2000 ms timeouts. Values are not checked here, so a bad one surfaces from a SerialPort
        /// setter when Build runs, unwrapped.
        /// </summary>
        public class Builder
        {
            private String portName;
            private int baudrate;
            private Parity parity = Parity.None;
            private Handshake handshake = Handshake.None;
            private int dataBits = 8;
            private StopBits stopBits = StopBits.One;
            private bool rtsEnable = true;
            private bool dtrEnable = true;
            private int readTimeout = 2000;
            private int writeTimeout = 2000;

            public Builder(String portName, int baudrate)
            {
                this.portName = portName;
                this.baudrate = baudrate;
            }
            public Builder WithParity(Parity parity)
            {
                this.parity = parity;
                return this;
            }

            public Builder WithHandshake(Handshake handshake)
            {
                this.handshake = handshake;
                return this;
            }

            public Builder WithDataBits(int databits)
            {
                this.dataBits = databits;
                return this;
            }

            public Builder WithStopBits(StopBits stopBits)
            {
                this.stopBits = stopBits;
                return this;
            }

            public Builder WithRtsEnabled(bool rtsEnabled)
            {
                this.rtsEnable = rtsEnabled;
                return this;
            }

            public Builder WithDtrEnabled(bool dtrEnabled)
            {
                this.dtrEnable = dtrEnabled;
                return this;
            }

            public Builder WithReadTimeout(int readTimeout)
            {
                this.readTimeout = readTimeout;
                return this;
            }

            public Builder WithWriteTimeout(int writeTimeout)
            {
                this.writeTimeout = writeTimeout;
                return this;
            }

            public ComConnection Build()
            {
                return new ComConnection(portName, baudrate, parity,
                    handshake, dataBits, stopBits, rtsEnable, dtrEnable, readTimeout, writeTimeout);
            }
        }

        public bool Connect()
        {
            try
            {
                // Returns false without reopening when the port is already open.
                if (serialPort != null && !serialPort.IsOpen)
                {
                    // One event for the connection, created before the first Open, so a handler
                    // firing right after Open never finds it null; each Connect clears old signals.
                    receiveNowEvent ??= new AutoResetEvent(false);
                    receiveNowEvent.Reset();
                    serialPort.Open();
                    // SerialPort keeps its handlers across Close, so the handler is taken off
                    // before it is added, leaving one subscription however often Connect runs.
                    serialPort.DataReceived -= SerialPort_DataReceived;
                    serialPort.DataReceived += SerialPort_DataReceived;
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                throw new ComConnectionException("Unable to connect to port: " + e.Message);
            }
        }


        public bool Close()
        {
            try
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.Close();
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                throw new ComConnectionException("Unable to close port: " + e.Message);
            }
        }


        public void ExecuteCommand(string cmd)
        {
            try
            {
                // Clearing both buffers and the event before writing means leftover output,
                // replies or signals from earlier traffic cannot be read as the answer to this
                // command.
                serialPort.DiscardOutBuffer();
                serialPort.DiscardInBuffer();
                receiveNowEvent.Reset();
                serialPort.Write(cmd);
            }
            catch (Exception e)
            {
                throw new ComConnectionException("Exception during ExecuteCommand: " + e.Message);
            }
        }



        public String ReadCommand(int numLines)
        {
            int invokeNum;
            // A count of zero or less is treated as 1, so at least one wait always happens.
            if (numLines > 0)
            {
                invokeNum = numLines;
            }
            else
            {
                invokeNum = 1;
            }
            String result = String.Empty;
            try
            {
                int received = 0;
                do
                {
                    // Each signal counts as one line, though ReadExisting returns everything
                    // buffered, which may be part of a line or several lines. A timed-out wait
                    // adds nothing and the loop waits again; for example, numLines 2 needs two
                    // signals however many timeouts pass between them.
                    if (receiveNowEvent.WaitOne(this.serialPort.ReadTimeout))
                    {
                        result += this.serialPort.ReadExisting();
                        received++;
                    }
                }
                while (received < invokeNum);
            }
            catch (Exception e)
            {
                throw new ComConnectionException("Exception during ReadCommand: " + e.Message);
            }
            return result;
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Runs on a SerialPort worker thread, and only character arrivals signal;
                // end-of-file notifications do not.
                if (e.EventType == SerialData.Chars)
                {
                    receiveNowEvent.Set();
                }
            }
            catch (Exception ex)
            {
                throw new ComConnectionException("Exception during data receiving: " + ex.Message);
            }
        }

        public String GetDeviceName()
        {
            // Uses WMI, so this works only on Windows. It returns the Name of the entry whose
            // DeviceID equals the port name exactly, case included, and otherwise returns a
            // message string rather than null.
            using var searcher = new ManagementObjectSearcher("Select * from Win32_SerialPort");
            using var devices = searcher.Get();
            foreach (ManagementObject result in devices)
            {
                using (result)
                {
                    if(result["DeviceID"].ToString() == serialPort.PortName)
                    {
                        return result["Name"].ToString();
                    }
                }
            }
            return "Device info of " + serialPort.PortName + " not found";

        }
    }
}
