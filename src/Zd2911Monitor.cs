/*
 * Listens for real-time log records that devices push over either a UDP socket or a serial port,
 * and raises ReceiveHandler with each decoded record. CreateZd2911Monitor picks the listener from
 * Monitor.Mode; OpenListen starts reception and CloseListen stops it. Both listeners validate a
 * frame, read the DIN and a packed 64-bit log word, and unpack the date, time and status fields
 * through Zd2911Utils. The UDP listener also echoes each accepted datagram back to its sender from
 * a separate thread after a delay, and re-arms its asynchronous receive after every datagram.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;

namespace Velnoro.Devices
{
	/// <summary>
	/// Event payload; only the UDP listener fills endPoint and sn, and it sets sn only for
	/// datagrams longer than 24 bytes.
	/// </summary>
	public class ReceiveEventArg : EventArgs
	{
		public Record record=null;
		public IPEndPoint endPoint=null;
		public byte[] sn;
	}
	public abstract class Zd2911Monitor
	{
		public static Zd2911Monitor CreateZd2911Monitor(Monitor m)
		{
			Zd2911Monitor localZd2911Monitor=null;
			// Mode 0 gives the UDP listener and 1 the serial one; any other value returns null.
			switch(m.Mode)
			{
				case 0:
					localZd2911Monitor=new Zd2911UDPListen(m.UDPAddress,m.UDPPort);
					localZd2911Monitor.Monitor=m;
					break;
				case 1:
					localZd2911Monitor=new Zd2911SerialListen(m.SerialPort,m.SerialBaudRate);
					localZd2911Monitor.Monitor=m;
					break;
			}
			return localZd2911Monitor;
		}
		private Monitor  monitor;
		public Monitor Monitor 
		{
			get{return monitor;}  set{monitor=value;}
		}
		public abstract event ReceiveHandler ReceiveHandler;

		public abstract bool OpenListen();
		public abstract void CloseListen();
		public abstract bool IsBusy {get;}
	}

	internal class Zd2911SerialListen : Zd2911Monitor
	{
		/// <summary>
		/// Used as the serial read timeout, in milliseconds.
		/// </summary>
		private const int SerialTimeout = 5000;
		private SerialPort serialPort=null;
		private ReceiveHandler onReceive;
		private bool isBusy = false;

		public Zd2911SerialListen(int port,int baudrate)
		{
			InitSerialPort(port,baudrate);
		}

		private void InitSerialPort(int port,int baudrate)
		{
			serialPort = new SerialPort();
			serialPort.PortName = "COM"+port.ToString();
			serialPort.BaudRate = baudrate;
			serialPort.DataBits = 8;
			serialPort.StopBits = StopBits.One;
			serialPort.Parity = Parity.None;
			serialPort.RtsEnable = true;
			// DataReceived is raised once 34 bytes are waiting in the receive buffer.
			serialPort.ReceivedBytesThreshold = 34;
			serialPort.ReadTimeout = SerialTimeout;
		}

		public override event ReceiveHandler ReceiveHandler
		{
			add
			{
				ReceiveHandler expected;
				ReceiveHandler current = this.onReceive;
				// Lock-free subscribe: build the combined delegate and swap it in with
				// CompareExchange, retrying if another thread changed onReceive in between.
				do
				{
					expected = current;
					ReceiveHandler updated = (ReceiveHandler)System.Delegate.Combine(expected, value);
					current = System.Threading.Interlocked.CompareExchange<ReceiveHandler>(ref this.onReceive, updated, expected);
				}
				while ((object)current != (object)expected);
			}
			remove
			{
				ReceiveHandler expected;
				ReceiveHandler current = this.onReceive;
				do
				{
					expected = current;
					ReceiveHandler updated = (ReceiveHandler)System.Delegate.Remove(expected, value);
					current = System.Threading.Interlocked.CompareExchange<ReceiveHandler>(ref this.onReceive, updated, expected);
				}
				while ((object)current != (object)expected);
			}
		}

		public override bool IsBusy
		{
			get
			{
				return isBusy;
			}
		}

		//打开监听
		public override bool OpenListen()
		{
			bool bRet=false;
			try
			{
				// Only a closed port is opened, so a second call returns false. The handler is
				// attached after Open succeeds, once per successful open.
				if( !serialPort.IsOpen )
				{
					serialPort.Open();
					isBusy = true;
					bRet = true;
					serialPort.DataReceived += new SerialDataReceivedEventHandler (serialPort_DataReceived);
				}
			}
			catch
			{
			}
			return bRet;
		}

		//关闭监听
		public override void CloseListen()
		{
			// Setting serialPort to null means a later OpenListen throws inside its try and
			// returns false, so a fresh instance is needed to listen again.
			if( null!=serialPort )
				if( serialPort.IsOpen )
				{
					serialPort.Close ();
					isBusy =false;
					serialPort=null;
				}
				
		}

		private void serialPort_DataReceived (object sender,SerialDataReceivedEventArgs e) 
		{
			try 
			{
				//读取数据
				int nCount = serialPort.BytesToRead;
				// All bytes waiting at this moment are checked as a single frame.
				byte[] read = new byte [nCount];
				serialPort.Read (read,0,read.Length);

				//检测校验
				if (1==ReceiveAck((ushort)ZdDeviceCommand.CMD2911_DATA_PREFIX_CODE,(ushort)ZdDeviceCommand.CMD2911_SEND_RS485_REALTIME_LOG_CODE,read))
				{
					//检测数据
					if (IsRtGLogCorrect(read))
					{
						Record r = new Record ();
						// The record fields follow the 8-byte packet header: the prefix and check
						// values at 8–15, the DIN at 16 and the packed log word at 24.
						r.DIN = BitConverter.ToUInt64(read,16);

						ulong gLogData=BitConverter.ToUInt64(read,24);
						int year=Zd2911Utils.GetGLogYear(gLogData);
						int month=Zd2911Utils.GetGLogMonth(gLogData);
						int day=Zd2911Utils.GetGLogDay(gLogData);

						r.Verify =Zd2911Utils.GetGLogStatus(gLogData);
						r.Action=Zd2911Utils.GetGLogAction(gLogData);
						r.JobCode=Zd2911Utils.GetGLogJobCode(gLogData);
						r.Antipassback=Zd2911Utils.GetGLogAntipassback(gLogData);
						r.DN=Zd2911Utils.GetGLogDeviceID(gLogData);
						int h=Zd2911Utils.GetGLogHour(gLogData);
						int min=Zd2911Utils.GetGLogMinute(gLogData);
						int s=Zd2911Utils.GetGLogSencond(gLogData);
						// A decoded date or time that is out of range throws here, and the catch
						// below drops the frame without raising the event.
						r.Clock = new DateTime(year,month,day,h,min,s);
						ReceiveEventArg ev = new ReceiveEventArg();
						ev.record = r;

						if(null!=onReceive)
						{
							onReceive(this,ev);
						}
					}
				}
			} 
			catch
			{
			}
		}

		private int ReceiveAck(ushort data,ushort cmd,byte[] buffer)
		{
			ushort head,toutCmd;
			head=BitConverter.ToUInt16(buffer,0);	
			toutCmd=BitConverter.ToUInt16(buffer,4);
			// Same layout as the device reply check: prefix at 0, command at 4, and a 16-bit sum
			// of the first length-field + 8 bytes stored right after them.
			if(data!=head || cmd!=toutCmd)
				return 0;
			int len=BitConverter.ToUInt16(buffer,6)+8;
			ushort CheckSum=BitConverter.ToUInt16(buffer,len);
			if(CheckSum!=GetCheckSum(buffer,len))
				return 0;
			return 1;
		}

		private ushort GetCheckSum(byte[] buffer,int len)
		{
			ushort iSum=0;
			for(ushort i=0;i<len;i++)
			{
				iSum+=buffer[i];
			}
			return iSum;
		}

		private bool IsRtGLogCorrect(byte[] data)
		{
			uint From,CheckSum;
			// The uint at offset 8 must equal GLogPrefix, and the uint at 12 must equal the plain
			// int sum of MaxGLogLength bytes starting at offset 16.
			From = BitConverter.ToUInt32(data,8);
			CheckSum = BitConverter.ToUInt32(data,12);
			int iSum=0;
			if ( Zd2911Utils.GLogPrefix != From)
			{
				return false;
			}
			for (int i=0;i<Zd2911Utils.MaxGLogLength;i++)
			{
				iSum+=data[i+16];
			}
			if (iSum!=CheckSum)
			{
				return false;
			}
			return true;
		}
		
	}

	internal class Zd2911UDPListen : Zd2911Monitor
	{
		private ReceiveHandler onReceive;
		private IPAddress address=null;
		private IPEndPoint ipe = null;
		private UdpClient listener = null;
		bool isBusy = false;
		public Zd2911UDPListen(string ip,int port)
		{
			// The socket is bound here, so a bad address string or an unavailable port throws from
			// the constructor rather than from OpenListen.
			address = IPAddress.Parse(ip);
			ipe = new IPEndPoint(address,port);
			listener = new UdpClient(ipe);
		}

		public override event ReceiveHandler ReceiveHandler
		{
			add
			{
				ReceiveHandler expected;
				ReceiveHandler current = this.onReceive;
				do
				{
					expected = current;
					ReceiveHandler updated = (ReceiveHandler)System.Delegate.Combine(expected, value);
					current = System.Threading.Interlocked.CompareExchange<ReceiveHandler>(ref this.onReceive, updated, expected);
				}
				while ((object)current != (object)expected);
			}
			remove
			{
				ReceiveHandler expected;
				ReceiveHandler current = this.onReceive;
				do
				{
					expected = current;
					ReceiveHandler updated = (ReceiveHandler)System.Delegate.Remove(expected, value);
					current = System.Threading.Interlocked.CompareExchange<ReceiveHandler>(ref this.onReceive, updated, expected);
				}
				while ((object)current != (object)expected);
			}
		}

		public override bool IsBusy
		{
			get
			{
				return isBusy;
			}
		}

		//打开监听
		public override bool OpenListen()
		{
			// Starts one asynchronous receive; each callback starts the next, so only one receive
			// is pending at a time.
			if(null!=listener)
			{
				isBusy = true;
				listener.BeginReceive( new AsyncCallback(ReceiveCallback), listener);
				return true;
			}
			return false;
		}

		//关闭监听
		public override void CloseListen()
		{
			if(null!=listener)
			{	
				isBusy = false;
				// Closing the client ends the pending receive with an exception in the callback.
				// isBusy is cleared first so that the callback does not re-arm.
				listener.Close();
				listener=null;
			}
		}

		private void ReceiveCallback(System.IAsyncResult ar)
		{
			try
			{
				Record r = new Record();
				// EndReceive fills this with the sender's address, which is used both for the
				// event and for the echo.
				IPEndPoint ipe=new IPEndPoint(IPAddress.Any,0);
				byte[] bytes = ((UdpClient)ar.AsyncState).EndReceive(ar,ref ipe);
				//检测数据
				if(Zd2911Utils.IsRtGLogCorrect(bytes))
				{
					// Datagrams carry no 8-byte packet header, so the DIN and the log word sit 8
					// bytes earlier than in the serial frame.
					r.DIN = BitConverter.ToUInt64(bytes,8);
					ulong gLogData=BitConverter.ToUInt64(bytes,16);
				
					int year=Zd2911Utils.GetGLogYear(gLogData);
					int month=Zd2911Utils.GetGLogMonth(gLogData);
					int day=Zd2911Utils.GetGLogDay(gLogData);

					r.Verify =Zd2911Utils.GetGLogStatus(gLogData);
					r.Action=Zd2911Utils.GetGLogAction(gLogData);
					r.JobCode=Zd2911Utils.GetGLogJobCode(gLogData);
					r.Antipassback=Zd2911Utils.GetGLogAntipassback(gLogData);
					r.DN=Zd2911Utils.GetGLogDeviceID(gLogData);
					int h=Zd2911Utils.GetGLogHour(gLogData);
					int min=Zd2911Utils.GetGLogMinute(gLogData);
					int s=Zd2911Utils.GetGLogSencond(gLogData);
					r.Clock = new DateTime(year,month,day,h,min,s);

					ReceiveEventArg ev = new ReceiveEventArg();
					ev.record = r;
					ev.endPoint = ipe;
					if(bytes.Length>0x18)
					{
						ev.sn = new byte[8];
						Array.Copy(bytes,0x18,ev.sn,0,8);
					}

					if(null!=onReceive)
					{
						onReceive(this,ev);
					}

					// The echo gets its own copy of the datagram and its own thread, which sends
					// the bytes back to the sender on the same client, so the receive loop is
					// re-armed without waiting for it.
					byte[] bytes2 = new byte[bytes.Length];
					bytes.CopyTo(bytes2,0);
					UdpClient localUdp=(UdpClient)ar.AsyncState;
					Zd2911UdpResponse res= new Zd2911UdpResponse(bytes2,ref localUdp,ipe);
					Thread responseTh = new Thread(new ThreadStart(res.Process));
					responseTh.Start();
				}

				((UdpClient)ar.AsyncState).BeginReceive( new AsyncCallback(ReceiveCallback),(UdpClient)ar.AsyncState);
			}
			catch
			{
				//数据包解析出错时继续接收后续数据包(关闭监听后不再接收)
				try
				{
					if(isBusy)
						((UdpClient)ar.AsyncState).BeginReceive( new AsyncCallback(ReceiveCallback),(UdpClient)ar.AsyncState);
				}
				catch
				{
				}
			}
		}
	}

	internal class Zd2911UdpResponse
	{
		private byte[] data;
		private IPEndPoint ipe;
		private UdpClient udp;
		public Zd2911UdpResponse(byte[] responseData,ref UdpClient responseUdp,IPEndPoint responseIpe)
		{
			data=responseData;
			ipe=responseIpe;
			udp=responseUdp;
		}
		public void Process()
		{
			Thread.Sleep(1280);
			try
			{
				// Send errors are ignored, including those raised when the client was closed
				// during the 1280 ms delay.
				udp.Send(data,data.Length,ipe);
			}
			catch
			{
			}
		}
	}
}
