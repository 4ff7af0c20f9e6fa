/*
 * Drives one device over serial, USB, TCP or P2P links through a single 64 KB packet buffer,
 * gPacket. StartComm picks and opens the transport, then checks the device type and password using
 * the same send/receive cycle that other callers use. Each exchange must run in order. SendCommand
 * allocates gPacket and writes the 8-byte header. SendData or SendBigData then copies the payload
 * to offset 8, appends a 16-bit checksum and transmits, and RecData or RecBigData reads the reply
 * back into gPacket and validates its prefix, echoed command code and checksum. USB frames are
 * wrapped in an 8-byte control block and polled with growing sleeps, while the other links send
 * the raw packet padded to a multiple of four bytes.
 */
using System;
namespace Velnoro.Devices
{
	internal class Zd2911DeviceComm:ZdDeviceCommBase
	{
		/// <summary>
		/// StartComm's handshake rejects any device whose reported type differs from this value.
		/// </summary>
		private const int DeviceType = 30000;
		/// <summary>
		/// Size of every gPacket allocation; the receive paths reject replies whose declared length
		/// would not fit in it.
		/// </summary>
		private const int BLOCKSIZE = 64*1024;
		/// <summary>
		/// Sleep values for the USB polling loops. The first command-reply read waits 100 ms and
		/// later reads wait 120 ms, rising to 240 and then 360 ms as retries pass further
		/// thresholds; once the count exceeds 300 the loop returns false.
		/// </summary>
		private const int USBCommandFirstSleepTime=100;
		private const int USBCommandSecondSleepTime=120;
		private const int USBCommunicationTryTimes=300;

		/// <summary>
		/// Static, so every instance shares one USB transport object; StartComm closes and reopens
		/// it rather than creating a second one.
		/// </summary>
		private static ZdCommBase UsbCom=null;
		/// <summary>
		/// Working packet: offsets 0–7 hold the prefix, device number, command code and length
		/// field, the payload starts at 8, and a 16-bit checksum follows. SendCommand and every
		/// receive path reallocate it, so a reply overwrites the request.
		/// </summary>
		private byte []gPacket=null;
		private byte []btCDB=null;
		/// <summary>
		/// cmdPacketLen stays 0 until AddCheckSum first sets it to 26, so a receive made before any
		/// send sizes its buffers for only 2 bytes. dataPacketLen is always the length field at
		/// offset 6 plus the 8-byte header.
		/// </summary>
		private int cmdPacketLen=0,dataPacketLen=0,commandDataLen=0;
		/// <summary>
		/// Set by SendCommand from inParam. True selects the command prefix and a checksum over the
		/// fixed 26-byte command form; false selects the data prefix and a checksum over the
		/// length-field-based form.
		/// </summary>
		private bool checkFlag=false;
		/// <summary>
		/// Kept so ReceiveAck can match the command code the reply echoes at offset 4.
		/// </summary>
		private ZdDeviceCommand command;
		private Zd2911CommTcp tcpComm=null;

		public override int StartComm(){
			bool ret=false;
			// Returns 1 only when the transport opens and ConnectToDevice passes; every other
			// outcome returns 0.
			switch(Device.CommunicationType){
				case CommunicationType.Serial:
					Comm=new Zd2911CommSerial();
					break;
				case CommunicationType.Usb:
					// An existing shared USB object is closed through ExitComm before the Open
					// below reopens it.
					if(null!=UsbCom){
						Comm=UsbCom;
						ExitComm();
					}
					else{
						UsbCom=new Zd2911CommUsb ();
						Comm=UsbCom;
					}
					break;
				case CommunicationType.Tcp:
				case CommunicationType.P2P:
					// A TCP object already held is kept and reopened; any other transport type is
					// replaced.
					if(Comm==null || Comm.GetType() != typeof(Zd2911CommTcp))
						Comm=new Zd2911CommTcp();
					break;
				default:
					Comm=null;
					break;
			}

			if(Comm!=null)
			{
				Comm.Device=Device;
				ret=Comm.Open();
			}

			// For P2P only, a failed open removes the upper-cased serial number from P2pUtils'
			// device list and retries once with a fresh TCP object. Any exception during the retry
			// leaves ret false.
			if(Device.CommunicationType == CommunicationType.P2P && !ret)
			{
				try
				{
					string sn=Device.SerialNumber.ToUpper();
					P2pUtils.RemoveP2pDeviceList(sn);

					Comm=new Zd2911CommTcp();
					Comm.Device=Device;	
					ret=Comm.Open();
				}
				catch
				{
				}
			}

			if(ret)
			{
				ret=ConnectToDevice();
				if(ret)
				{
					return 1;
				}
			}

			return 0;
		}


		public override int SendCommand(ZdDeviceCommand cmd,ulong inParam, ulong transSize)
		{
			
			// A fresh zero-filled buffer on each call, so any header or padding byte that is not
			// written later stays zero.
			gPacket = new byte[BLOCKSIZE];
			command=cmd;
			// Only inParam 1 selects the command form; any other value selects the data form.
			checkFlag=(1==inParam)?true:false ;
			byte []bt;

			// BitConverter writes the header fields in machine byte order. The length field is
			// transSize cut to 16 bits, for example 4 for the 4-byte password payload.
			bt=checkFlag?BitConverter.GetBytes((ushort)ZdDeviceCommand.CMD2911_PREFIX_CODE):BitConverter.GetBytes((ushort)ZdDeviceCommand.CMD2911_DATA_PREFIX_CODE);
			Array.Copy(bt,0,gPacket,0,bt.Length);
			bt=BitConverter.GetBytes((ushort)Device.DN);
			Array.Copy(bt,0,gPacket,2,bt.Length);
			bt=BitConverter.GetBytes((ushort)cmd);
			Array.Copy(bt,0,gPacket,4,bt.Length);
			bt=BitConverter.GetBytes((ushort)transSize);
			Array.Copy(bt,0,gPacket,6,bt.Length);


			return 1;
		}
		public override bool SendCommand(ZdDeviceCommand cmd, int timeout)
		{
			// Builds a data-form header with a zero length field, so a following SendBigData would
			// checksum only the 8 header bytes.
			if(1==SendCommand(cmd,0,0))
				return true;
			return false;
		}

		public override bool SendCommand (ZdDeviceCommand cmd)
		{
			return SendCommand(cmd,CommunicationTimeOut);
		}

		public override int SendData(ref byte[] data, int size)
		{			
			int ret=-1;
			// The payload goes after the 8-byte header. In command form the checksum is then
			// written at offsets 26–27, so a command payload occupies offsets 8 to 25.
			Array.Copy(data,0,gPacket,8,data.Length);
			// This call also fixes cmdPacketLen at 26, which RecData and the USB paths rely on
			// when they size the reply.
			AddCheckSum(checkFlag);				

			switch(Device.CommunicationType)
			{
				case CommunicationType.Usb:
					if(USBSend() == true)	
					{
						ret=1;
					}
					break;
				case CommunicationType.Serial:
				case CommunicationType.Tcp:
				case CommunicationType.P2P:
					if(Send())	
					{
						ret=1;
					}
					break;
			}

			return ret;
		}

		public override int RecData(ref byte[] data, int size, int timeout)
		{
			int ret=-1;
			
			switch (Device.CommunicationType)
			{
				case CommunicationType.Usb:
					if (USBReceive())
					{
						ret = 1;
					}
					break;
				case CommunicationType.Serial:
				case CommunicationType.Tcp:
				case CommunicationType.P2P:
					if (Receive())
					{
						ret = 1;
					}
					break;
			}

			// The reply must carry the response prefix and echo the stored command code, which is
			// passed in ReceiveAck's timeout parameter.
			ulong head=(ulong)ZdDeviceCommand.RCM2911_PREFIX_CODE;
			if(ResAckType.Undefined == ReceiveAck(ref head,(int)command)) {
				return  -1;
			}
			
			// Replaces the caller's array with the first 28 bytes of the reply (26 bytes plus
			// checksum); callers read the result from offset 8 onward.
			data= new byte[cmdPacketLen+2];
			Array.Copy(gPacket,0,data,0,data.Length);
			
			return ret;
		}

		public override int SendBigData(ref byte[] data, int size)
		{
			int ret=-1;
			Array.Copy(data,0,gPacket,8,data.Length);
			AddCheckSum(checkFlag);				


			switch(Device.CommunicationType)
			{
				case CommunicationType.Usb:
					if(USBSendDataPacket())
					{
						ret=1;
					}
					break;
				case CommunicationType.Serial:
				case CommunicationType.Tcp:
				case CommunicationType.P2P:
					if(SendDataPacket())
					{
						ret=1;
					}
					break;
			}

			return ret;
		}

		public override int RecBigData(ref byte[] data, int size,int IndexTimeout)
		{
			int ret=-1;
			switch(Device.CommunicationType)
			{
				case CommunicationType.Usb:
					if(USBReceiveDataPacket())
					{
						ret=1;
					}
					break;
				case CommunicationType.Serial:
				case CommunicationType.Tcp:
				case CommunicationType.P2P:
					if(ReceiveDataPacket(IndexTimeout))
					{
						ret=1;
					}
					break;
			}
			 
			// Big replies must carry the data-response prefix instead of the command one.
			ulong head=(ulong)ZdDeviceCommand.RCM2911_DATA_PREFIX_CODE;


			if(ResAckType.Undefined == ReceiveAck(ref head,(int)command)) {
				return  -1;
			}
					
			// The returned array holds header, payload and checksum: a length field of 100 gives
			// 108 + 2 = 110 bytes.
			dataPacketLen = BitConverter.ToUInt16(gPacket,6)+8;
			data = new byte[dataPacketLen+2];
					
			Array.Copy(gPacket,0,data,0,data.Length);				

			return ret;
		}

		
        public override ZdDeviceCommBase.ResAckType ReceiveAck(ref ulong data, int timeout)
		{

			ushort head,toutCmd;

			// Offsets 0–1 are compared with the expected prefix and offsets 4–5 with the expected
			// command; a mismatch in either returns Undefined.
			head=BitConverter.ToUInt16(gPacket,0);	
			toutCmd=BitConverter.ToUInt16(gPacket,4);

			if(data!=head||timeout!=toutCmd)
				return ResAckType.Undefined;

            dataPacketLen=BitConverter.ToUInt16(gPacket,6)+8;
			// Only data-form replies are bounds-checked. With the 64 KB buffer, a length field
			// above 65526 makes dataPacketLen + 2 exceed 65536, and the reply is rejected before
			// its checksum is read.
			if((ushort)data!=(ushort)ZdDeviceCommand.RCM2911_PREFIX_CODE && dataPacketLen+2>gPacket.Length)
				return ResAckType.Undefined;
			// The checksum sits right after the summed bytes: at offset 26 for command replies,
			// and at the length field + 8 for data replies.
			ushort len=(ushort)(((ushort)data==(ushort)ZdDeviceCommand.RCM2911_PREFIX_CODE)?cmdPacketLen:dataPacketLen ); 
			ushort CheckSum=BitConverter.ToUInt16(gPacket,len);
			if(CheckSum!=GetCheckSum((ushort)data==(ushort)ZdDeviceCommand.RCM2911_PREFIX_CODE))
				return ResAckType.Undefined;
			return ResAckType.ResAck;
		}


		public override bool SearchBaudrate()
		{
			// Rates are tried from slowest to fastest, with the link forced to Serial. The first
			// rate at which Comm.Open succeeds stays in Device.Baudrate; if none succeeds, it is
			// left at 115200.
			int []bauds={9600,19200,38400,57600,115200};
			CommClose();
			for(int i=0;i<bauds.Length;i++)
			{
				Device.Baudrate = bauds[i];
				Device.CommunicationType = CommunicationType.Serial;
				if(Comm.Open())
					return true;
			}
			return false;
		}

		public override void ExitComm()
		{
			if(null!=Comm)	
			{
				Comm.Close();
			}
		}

		public override int UploadSoundData(int soundType, int offSet, byte[] buffer)
		{
			gPacket = new byte[BLOCKSIZE];
			// dataLen counts the three 4-byte fields plus the sound data, cut to 16 bits. For
			// example, a 1000-byte buffer gives 1012, and 1018 bytes are sent once the 6-byte head
			// is added.
			ushort dataLen=(ushort)(buffer.Length+12);
			byte[] bt=BitConverter.GetBytes(dataLen);
			byte[] StaticHead=new byte[6];
			Comm.CmdLen = StaticHead.Length;

			// Head layout: two fixed bytes, byte 2 left zero, byte 3 a step value (1 for this
			// upload, 2 for the reply read below), and dataLen in bytes 4–5.
			StaticHead[0]=(byte)0xEF;
			StaticHead[1]=(byte)0x05;
			StaticHead[3]=0x01;
			Array.Copy(bt,0,StaticHead,4,bt.Length);			

			Array.Copy(StaticHead,0,gPacket,0,StaticHead.Length);			
			int Inpacket=StaticHead.Length;

			bt=BitConverter.GetBytes(soundType);
			Array.Copy(bt,0,gPacket,Inpacket,bt.Length);
			Inpacket+=bt.Length;

			bt=BitConverter.GetBytes(offSet);
			Array.Copy(bt,0,gPacket,Inpacket,bt.Length);
			Inpacket+=bt.Length;

			bt=BitConverter.GetBytes(buffer.Length);
			Array.Copy(bt,0,gPacket,Inpacket,bt.Length);
			Inpacket+=bt.Length;

			Array.Copy(buffer,0,gPacket,Inpacket,buffer.Length);

			if (0==Comm.SendData(ref gPacket, dataLen + StaticHead.Length))
			{
				return -1;
			}

			// The reply read reuses the same head with byte 3 changed, followed by 4 more bytes.
			// Success requires byte 1 of the returned array to be zero.
			StaticHead[3]=0x02;
			byte[] tmp=new byte[StaticHead.Length+4];
			Array.Copy(StaticHead,0,tmp,0,StaticHead.Length);

			if (0==Comm.RecvData(ref tmp, tmp.Length))
			{
				return -1;
			}
			if (0x00!=tmp[1])
			{
				return -1;
			}
			return 1;
		}

		bool USBSend()
		{	
			// The USB control block holds two fixed bytes and the transfer length in byte 4, which
			// is 28 for a command packet. The packet follows the block, giving a 36-byte frame.
			btCDB=new byte[8];
			btCDB[0] = 0xEF;
			btCDB[1] = 0x11;
			btCDB[4] = (byte)(cmdPacketLen+2);Comm.CmdLen = btCDB.Length;

			byte []bt=new byte[btCDB.Length + cmdPacketLen+2];
			Array.Copy(btCDB,0,bt,0,btCDB.Length);
			Array.Copy(gPacket,0,bt,Comm.CmdLen,cmdPacketLen+2);

			if (0==Comm.SendData(ref bt, bt.Length))
			{
				return false;
			}
			return true;
		}

		bool USBReceive()
		{
			btCDB=new byte[8];
			Comm.CmdLen = btCDB.Length;
			gPacket = new byte[BLOCKSIZE];
			
			// Comparison pattern: the read repeats while the first 28 bytes of the copied reply
			// all equal this fill value.
			byte []chkByte=new byte[cmdPacketLen+2];

			for (int i=0;i<chkByte.Length;i++)
			{
				chkByte[i]=0xAF;
			}

			// The first pass sleeps 100 ms after its read, passes 2–6 sleep 120 ms, passes 7–11
			// sleep 240 ms and later passes 360 ms. The call returns false after the 301st read.
			int dTimer=USBCommandFirstSleepTime;
			int iCount=0;
			byte []btReceive;

			do
			{
				iCount++;
				btCDB[0] = 0xEF;
				btCDB[1] = 0x12;
				btReceive=new byte[btCDB.Length +cmdPacketLen+2];
				Array.Copy(btCDB,0,btReceive,0,btCDB.Length);
				// The buffer handed to RecvData starts with the control block, followed by
				// gPacket's current bytes: zeros on the first pass and the previous reply after
				// that.
				Array.Copy(gPacket,0,btReceive,Comm.CmdLen,cmdPacketLen+2);

				if (0==Comm.RecvData(ref btReceive, btReceive.Length))
				{
					return false;
				}
				System.Threading.Thread.Sleep(dTimer);
				// The whole returned buffer is copied to offset 0 of gPacket before the
				// fill-pattern check.
				Array.Copy(btReceive,0,gPacket,0,btReceive.Length);

				dTimer=USBCommandSecondSleepTime;
				if (iCount>5)
				{
					dTimer=240;
				}
				if (iCount>10)
				{
					dTimer=360;
				}
				if(iCount>USBCommunicationTryTimes)
				{
					return false;
				}				
			}while(CheckArrayValue(gPacket,chkByte,chkByte.Length));

			return true;
		}

		bool USBSendDataPacket()
		{
			// The length comes from the header's length field. A field of 300 gives dataPacketLen
			// 308 and len 310 (0x136), split into low byte 0x36 in byte 4 and high byte 0x01 in
			// byte 5.
			dataPacketLen=BitConverter.ToUInt16(gPacket,6)+8;
			ushort len=(ushort)(dataPacketLen+2);
			btCDB=new byte[8];
			btCDB[0] = 0xEF;
			btCDB[1] = 0x13;
			btCDB[4] =(byte) ((len)&0x00FF) ;
			btCDB[5] = (byte)(len>>8);;
			Comm.CmdLen = btCDB.Length;

			byte []bt=new byte[btCDB.Length + dataPacketLen+2];
			Array.Copy(btCDB,0,bt,0,btCDB.Length);
			Array.Copy(gPacket,0,bt,Comm.CmdLen,dataPacketLen+2);

			if (0==Comm.SendData(ref bt, bt.Length))
			{
				return false;
			}
			return true;
		}

		bool USBReceiveDataPacket()
		{
			// Works in two phases. It first polls an 8-byte header until that header stops
			// matching the fill pattern. It then reads the payload plus checksum, sized by the
			// length field, into gPacket from offset 8, repeating until the first 4 bytes no
			// longer match.
			btCDB=new byte[8];
			Comm.CmdLen = btCDB.Length;
			gPacket = new byte[BLOCKSIZE];
			
			byte []chkByte=new byte[8];
			for (int i=0;i<chkByte.Length;i++)
			{
				chkByte[i]=0xAF;
			}
					
			int dTimer=USBCommandSecondSleepTime;
			int iCount=0;
			byte []btReceive;
			do
			{
				iCount++;
				// This phase sleeps both before and after each read.
				System.Threading.Thread.Sleep(dTimer);
				btCDB[0] = 0xEF;
				btCDB[1] = 0x15;
				btReceive=new byte[btCDB.Length +8];
				Array.Copy(btCDB,0,btReceive,0,btCDB.Length);
				Array.Copy(gPacket,0,btReceive,Comm.CmdLen,8);
				
				if (0==Comm.RecvData(ref btReceive, btReceive.Length))
				{
					return false;
				}

				System.Threading.Thread.Sleep(dTimer);
				Array.Copy(btReceive,0,gPacket,0,btReceive.Length);
				dTimer=USBCommandSecondSleepTime;
				if (iCount>5)
				{
					dTimer=240;
				}

				if (iCount>10)
				{
					dTimer=360;
				}

				if (iCount>USBCommunicationTryTimes)
				{
					return false;
				}				
			}while(CheckArrayValue(gPacket,chkByte,chkByte.Length));

			dTimer=USBCommandFirstSleepTime;
			iCount=0;

			do
			{
				iCount++;
				// The payload size is re-read from the header's offset 6 on each pass; a size that
				// would not fit after the 8-byte header ends the call with false.
				commandDataLen=BitConverter.ToUInt16(gPacket,6);

				btCDB[1] = 0x14;
				btReceive=new byte[btCDB.Length +commandDataLen+2];
				if (8+btReceive.Length>gPacket.Length)
				{
					return false;
				}
				Array.Copy(btCDB,0,btReceive,0,btCDB.Length);
										
				if (0==Comm.RecvData(ref btReceive, btReceive.Length))
				{
					return false;
				}
				System.Threading.Thread.Sleep(dTimer);
				Array.Copy(btReceive,0,gPacket,8,btReceive.Length);

				// In the payload phase, passes 1–6 sleep 100 ms, passes 7–21 sleep 240 ms and
				// later passes 360 ms.
				dTimer=USBCommandFirstSleepTime;
				if (iCount>5)
				{
					dTimer=240;
				}
				if (iCount>20)
				{
					dTimer=360;
				}
				if (iCount>USBCommunicationTryTimes)
				{
					return false;
				}
			}while(CheckArrayValue(gPacket,chkByte,4));
			
			return true;
		}

		bool Send()
		{
			// A command packet plus checksum is 28 bytes, already a multiple of 4. Any other
			// length is padded up with whatever follows in gPacket.
			int len=cmdPacketLen+2;
			if(0!=(len%4))
			{
				len+=(4-len%4);
			}

			byte[] bt=new byte[len];
			Array.Copy(gPacket,0,bt,0,bt.Length);

			if (0==Comm.SendData(ref bt, bt.Length))
			{
				return false;
			}
			return true;
		}

		bool Receive()
		{
			gPacket = new byte[BLOCKSIZE];
			
			// Reads exactly 28 bytes once SendData has set cmdPacketLen, with no polling, unlike
			// the USB path.
			byte []bt=new byte[cmdPacketLen+2];

			if (0==Comm.RecvData(ref bt, bt.Length))
			{
				return false;
			}			
			Array.Copy(bt,0,gPacket,0,bt.Length);			
			return true;
		}

		bool SendDataPacket()
		{
			// For example, a length field of 4 gives 12 + 2 = 14 bytes, padded to 16.
			dataPacketLen=BitConverter.ToUInt16(gPacket,6)+8;
			int len=dataPacketLen+2;
			if(0!=(len%4))
			{
				len+=(4-len%4);
			}

			byte[] bt=new byte[len];
			Array.Copy(gPacket,0,bt,0,bt.Length);

			if (0==Comm.SendData(ref bt, bt.Length))
			{
				return false;
			}
			return true;
		}

		bool ReceiveDataPacket(int IndexTimeout)
		{
			int len=1024;
			int head=0;
			int i=0;
			gPacket = new byte[BLOCKSIZE];
			byte []bt=new byte[8];

			// IndexTimeout 0 reads the header with RecvData and 1 with RecvData1. Any other value
			// skips the header read and leaves the header zero.
			if (IndexTimeout == 0)
			{
				if (0==Comm.RecvData(ref bt, bt.Length))
				{
					return false;
				}
			}
			else if (IndexTimeout == 1)
			{
				if (0==Comm.RecvData1(ref bt, bt.Length))
				{
					return false;
				}
			}
			Array.Copy(bt,0,gPacket,0,bt.Length);
		
			commandDataLen=BitConverter.ToUInt16(gPacket,6);
			head=BitConverter.ToUInt16(gPacket,0);

			Console.WriteLine("----------->to read big data:"+commandDataLen+"+2");

			// The payload plus checksum is read as 1024-byte chunks followed by a remainder. A
			// length field of 2500 gives 2502 bytes: chunks at offsets 8 and 1032, then 454 bytes
			// at 2056.
			int pCount=(commandDataLen+ 2)/len;
			// A header without the data-response prefix forces 50 full chunks, while the remainder
			// is still taken from that header's length field.
			if(head!=(int)ZdDeviceCommand.RCM2911_DATA_PREFIX_CODE)
			{
				pCount=50;
				Console.WriteLine("----------->head error:"+head);
			}

			// Rejects a total that would run past the 64 KB buffer before any chunk is read.
			if (8+pCount*len+(commandDataLen+ 2)%len>gPacket.Length)
			{
				return false;
			}

			for (i=0;i<pCount;i++)
			{
				bt=new byte[len];

				if (0==Comm.RecvData(ref bt, bt.Length))
				{
					return false;
				}

				Array.Copy(bt,0,gPacket,8+i*len,bt.Length);
			}
			pCount=(commandDataLen+ 2)%len;

			if(0!=pCount)
			{
				bt=new byte[pCount];

				if (0==Comm.RecvData(ref bt, bt.Length))
				{
					return false;
				}

				Array.Copy(bt,0,gPacket,8+i*len,bt.Length);
			}
			return true;

		}

		/// <summary>
		/// True only when the first lenght bytes of both arrays are equal; a length of 0 returns
		/// true.
		/// </summary>
		bool CheckArrayValue(byte[]source,byte[]target,int lenght)
		{
			bool ret=false;
			int sameCount=0;
			for (int i=0;i<lenght;i++)
			{
				if (source[i].Equals(target[i]))
				{
					sameCount+=1;
				}
			}
			if (sameCount==lenght)
			{
				ret=true;
			}
			return ret;
		}

		/// <summary>
		/// Sums bytes 0 to iLen−1 into a 16-bit total that wraps on overflow, then stores it right
		/// after them in BitConverter order. For a data packet with length field 4, bytes 0–11 are
		/// summed and the sum lands at 12–13.
		/// </summary>
		public ushort AddCheckSum (bool bCmdData)
		{
			ushort iSum=00;

			cmdPacketLen = 26;
			dataPacketLen=BitConverter.ToUInt16(gPacket,6)+8;
			int iLen=bCmdData?cmdPacketLen:dataPacketLen;
			for(int i=0;i<iLen;i++)
			{
				iSum+=gPacket[i];
			}
			byte []bt=BitConverter.GetBytes(iSum);
			Array.Copy(bt,0,gPacket,iLen,bt.Length);
			return iSum;
		}

		/// <summary>
		/// Computes the same wrapped 16-bit sum over the received gPacket, without storing it, for
		/// ReceiveAck to compare; the command form uses whatever cmdPacketLen holds.
		/// </summary>
		public ushort GetCheckSum (bool bCmdData)
		{
			ushort iSum=0;

			dataPacketLen=BitConverter.ToUInt16(gPacket,6)+8;
			for(ushort i=0;i<(bCmdData?cmdPacketLen:dataPacketLen);i++)
			{
				iSum+=gPacket[i];
			}
			return iSum;
		}
		
		/// <summary>
		/// GetLow and GetHigh split an int into its low and high 16-bit halves as 2-byte arrays;
		/// for example, 123456 (0x0001E240) gives 0xE240 and 0x0001.
		/// </summary>
		public byte[] GetLow (int l)
		{
			ushort s=(ushort)(l & 0xFFFF);
			return BitConverter.GetBytes(s);
		}
		public byte[]  GetHigh (int l)
		{
			ushort ret=(ushort)((l>>16)&0xFFFF);
			return BitConverter.GetBytes(ret);
		}

		private bool TestConnection()
		{
			bool bRet=false;
			byte[] buffer = new byte[1];
			if (1==SendCommand(ZdDeviceCommand.CMD2911_TEST_CONNECTION_CODE,1,0))
			{
				if (1!=SendData(ref buffer,buffer.Length))return false;
				if (1!=RecData(ref buffer, buffer.Length))return false;
				// The reply is judged by Zd2911Utils.GetResponseCode at offset 8, where the reply
				// payload starts.
				bRet=Zd2911Utils.GetResponseCode(buffer, 8);
			}
			return bRet;

		}
		private bool GetDeviceType(ref int deviceType)
		{
			bool bRet=false;
			byte[] buffer = new byte[1];
			if (1==SendCommand(ZdDeviceCommand.CMD2911_GET_DEVICE_TYPE_CODE,1,0))
			{
				if (1!=SendData(ref buffer,buffer.Length))return false;
				if (1!=RecData(ref buffer, buffer.Length))return false;
				if (!Zd2911Utils.GetResponseCode(buffer, 8)) return false;

				// The device type is the 32-bit value at offsets 10–13 of the reply.
				deviceType = BitConverter.ToInt32(buffer,10);
				bRet=true;
			}
			return bRet;
	
		}
		private bool VerifyDevicePassword()
		{
			bool bRet=false;
			byte[] buffer = new byte[4];
			// The numeric password is sent as its low 16 bits followed by its high 16 bits,
			// matching the length field of 4 written in the header.
			int iPassword=Convert.ToInt32(Device.Password);
			Array.Copy(GetLow(iPassword),0,buffer,0,2);
			Array.Copy(GetHigh(iPassword),0,buffer,2,2);
			if (1==SendCommand(ZdDeviceCommand.CMD2911_VERIFY_DEVPASS_CODE,1,4))
			{
				if (1!=SendData(ref buffer,buffer.Length))return false;
				if (1!=RecData(ref buffer, buffer.Length))return false;
				bRet=Zd2911Utils.GetResponseCode(buffer, 8);
			}
			return bRet;
		}
		private bool ConnectToDevice()
		{
			// The type check runs first, so a device of the wrong type never reaches the password
			// exchange.
			bool bRet=true;int deviceType=0;
			bRet = GetDeviceType(ref deviceType);
			if (!bRet)
			{
				return false;
			}
			if (DeviceType!=deviceType)
			{
				return false;
			}
			bRet = VerifyDevicePassword();
			if (!bRet)
			{
				return false;
			}		
			return bRet;
		}

	}
}
