using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using FenbeLio.Model.CallDb;
using FenbeLio.Properties;
using System.IO;

namespace FenbeLio.Tools
{
	/// <summary>
	/// Builds and sends the binary packet describing one call, with its recording, to the recording
	/// server over TCP.
	/// </summary>
	class RemoteUpload
	{
		/// <summary>
		/// Класс, хранящий информацию для отправки в серверное приложение при при добавлении записи разговора.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct RecData
		{
			/// <summary>
			/// Маркер начала пакета (всегда равен 0)
			/// </summary>
			public uint mark;
			/// <summary>
			/// Длина пакета в байтах
			/// </summary>
			public int size;
			/// <summary>
			/// Тип пакета (всегда 1)
			/// </summary>
			public UInt16 packetType;
			/// <summary>
			/// Случайный уникальный идентификатор источника (клиента) 
			/// </summary>
			public Guid guid;
			/// <summary>
			/// Идентификатор данных, случайное 32-битное целое значение
			/// </summary>
			public int rdn;
			/// <summary>
			/// Длина имени источника в байтах
			/// </summary>
			public byte deviceNameLength;
			/// <summary>
			/// Имя источника (клиента), ASCII-строка
			/// </summary>
			public Byte[] deviceName;
			/// <summary>
			/// Номер линии, если не известен, то пустое значение
			/// </summary>
			public short line;
			/// <summary>
			/// Длина названия канала в байтах
			/// </summary>
			public Byte channelNameLength;
			/// <summary>
			/// Название канала, USC2-строка
			/// </summary>
			public byte[] channelName;
			/// <summary>
			/// Момент начала в формате OLE Automation Date.
			/// </summary>
			public double startDateTime;
			/// <summary>
			/// Длительность записанного фрагмента в секундах
			/// </summary>
			public int length;
			/// <summary>
			/// Тип вызова (входящий, исходящий, исходящий отменённый, неидентиф.вх., неудачн.вых., пропущенный, автодозвон, недоступен). 4 - Отменённый вызов (аналог 2).
			/// </summary>
			public short ringType;
			/// <summary>
			/// Длина телефонного номера вызывающего абонента в байтах
			/// </summary>
			public byte phoneFromLength;
			/// <summary>
			/// ASCII-строка, телефонный номер вызывающего абонента
			/// </summary>
			public byte[] phoneFrom;
			/// <summary>
			/// Длина телефонного номера вызываемого абонента в байтах
			/// </summary>
			public byte phoneToLength;
			/// <summary>
			/// ASCII-строка, телефонный номер вызываемого абонента
			/// </summary>
			public byte[] phoneTo;
			/// <summary>
			/// Длина внутреннего номера UA (A-номер) в байтах
			/// </summary>
			public byte extLength;
			/// <summary>
			/// ASCII-строка, внутренний номер UA (A-номер)
			/// </summary>
			public byte[] ext;
			/// <summary>
			/// Длина внутреннего номера UA в байтах
			/// </summary>
			public byte coLength;
			/// <summary>
			/// ASCII-строка, группа UA.
			/// </summary>
			public byte[] co;
			/// <summary>
			/// Тип обслуживаемой специальной линии
			/// </summary>
			public short coType;
			/// <summary>
			/// Линия факса. 1-да
			/// </summary>
			public byte isFax;
			/// <summary>
			/// Длина имени файла записи в байтах
			/// </summary>
			public byte fileNameLength;
			/// <summary>
			/// Имя файла записи. 12-байтный заголовок имени +opt(заголовок моно)+FileName+rec_id+выходное расширение.
			/// </summary>
			public byte[] fileName;
			/// <summary>
			/// Только для аналогового. 1 - склейка только для администровантов. 
			/// </summary>
			public byte adminOnly;
			/// <summary>
			/// Длина комментария в байтах
			/// </summary>
			public int commentLength;
			/// <summary>
			/// Комментарий, Unicode-строка
			/// </summary>
			public byte[] comment;
			/// <summary>
			/// Результат обработки SMDR-данных
			/// </summary>
			public int recDelBySMDRResult;
			/// <summary>
			/// Присоединен ли файл записи к пакету
			/// </summary>
			public byte isBodyFileExist;
			/// <summary>
			/// Длина файла записи в байтах
			/// </summary>
			public uint bodyFileLength;
			/// <summary>
			/// Файл записи
			/// </summary>
			public byte[] bodyFile;
		}
		/// <summary>
		/// Serializes fields in declaration order, little-endian via BitConverter; the 70 fixed
		/// bytes must match the sum of all fixed-width fields and length prefixes, and the same sum
		/// is used for size in UploadRecord.
		/// </summary>
		internal static byte[] GetBytes(RecData r)
		{
			int i = 0;
			byte[] arr = new byte[70 + r.deviceNameLength + r.channelNameLength + r.phoneFromLength + r.phoneToLength + r.extLength + r.coLength + r.fileNameLength + r.commentLength + r.bodyFileLength];

			Array.Copy(BitConverter.GetBytes(r.mark), arr, Marshal.SizeOf(r.mark));
			i += Marshal.SizeOf(r.mark);

			Array.Copy(BitConverter.GetBytes(r.size), 0, arr, i, Marshal.SizeOf(r.size));
			i += Marshal.SizeOf(r.size);

			Array.Copy(BitConverter.GetBytes(r.packetType), 0, arr, i, Marshal.SizeOf(r.packetType));
			i += Marshal.SizeOf(r.packetType);

			// The GUID is written as the first 16 ASCII characters of its text form, not as its 16
			// raw bytes.
			Array.Copy(System.Text.Encoding.ASCII.GetBytes(r.guid.ToString()), 0, arr, i, Marshal.SizeOf(r.guid));
			i += Marshal.SizeOf(r.guid);

			Array.Copy(BitConverter.GetBytes(r.rdn), 0, arr, i, Marshal.SizeOf(r.rdn));
			i += Marshal.SizeOf(r.rdn);

			arr[i] = r.deviceNameLength;
			i++;
			Array.Copy(r.deviceName, 0, arr, i, r.deviceNameLength);
			i += r.deviceNameLength;

			Array.Copy(BitConverter.GetBytes(r.line), 0, arr, i, Marshal.SizeOf(r.line));
			i += Marshal.SizeOf(r.line);

			arr[i] = r.channelNameLength;
			i++;
			Array.Copy(r.channelName, 0, arr, i, r.channelNameLength);
			i += r.channelNameLength;

			Array.Copy(BitConverter.GetBytes(r.startDateTime), 0, arr, i, Marshal.SizeOf(r.startDateTime));
			i += Marshal.SizeOf(r.startDateTime);

			Array.Copy(BitConverter.GetBytes(r.length), 0, arr, i, Marshal.SizeOf(r.length));
			i += Marshal.SizeOf(r.length);

			Array.Copy(BitConverter.GetBytes(r.ringType), 0, arr, i, Marshal.SizeOf(r.ringType));
			i += Marshal.SizeOf(r.ringType);

			arr[i] = r.phoneFromLength;
			i++;
			Array.Copy(r.phoneFrom, 0, arr, i, r.phoneFromLength);
			i += r.phoneFromLength;

			arr[i] = r.phoneToLength;
			i++;
			Array.Copy(r.phoneTo, 0, arr, i, r.phoneToLength);
			i += r.phoneToLength;

			arr[i] = r.extLength;
			i++;
			Array.Copy(r.ext, 0, arr, i, r.extLength);
			i += r.extLength;

			arr[i] = r.coLength;
			i++;
			Array.Copy(r.co, 0, arr, i, r.coLength);
			i += r.coLength;

			Array.Copy(BitConverter.GetBytes(r.coType), 0, arr, i, Marshal.SizeOf(r.coType));
			i += Marshal.SizeOf(r.coType);

			arr[i] = r.isFax;
			i++;

			arr[i] = r.fileNameLength;
			i++;
			Array.Copy(r.fileName, 0, arr, i, r.fileNameLength);
			i += r.fileNameLength;

			arr[i] = r.adminOnly;
			i++;

			Array.Copy(BitConverter.GetBytes(r.commentLength), 0, arr, i, Marshal.SizeOf(r.commentLength));
			i += Marshal.SizeOf(r.commentLength);

			Array.Copy(r.comment, 0, arr, i, r.commentLength);
			i += r.commentLength;

			Array.Copy(BitConverter.GetBytes(r.recDelBySMDRResult), 0, arr, i, Marshal.SizeOf(r.recDelBySMDRResult));
			i += Marshal.SizeOf(r.recDelBySMDRResult);

			arr[i] = r.isBodyFileExist;
			i++;

			Array.Copy(BitConverter.GetBytes(r.bodyFileLength), 0, arr, i, Marshal.SizeOf(r.bodyFileLength));
			i += Marshal.SizeOf(r.bodyFileLength);

			Array.Copy(r.bodyFile, 0, arr, i, r.bodyFileLength);
			return arr;
		}
		/// <summary>
		/// Packs one call and sends it synchronously; a failed connection is logged like a failed
		/// send and does not reach the caller.
		/// </summary>
		internal static void UploadRecord(CallInfo callInfo)
		{
			Settings set = Settings.Default;
			// добавляем GUID, если он еще не добавлен
			if (set.RemoteGUID.Equals(""))
				set.RemoteGUID = Guid.NewGuid().ToString();

			RecData r;
			r.packetType = 1;
			r.guid = Guid.Parse(set.RemoteGUID);
			// The data identifier increments per upload and is kept in settings, so it only
			// persists if settings are saved elsewhere.
			r.rdn = set.RemoteIndex++;
			r.deviceName = Encoding.ASCII.GetBytes(Environment.MachineName);
			r.deviceNameLength = (byte)r.deviceName.Length;
			r.line = 0;
			r.channelName = Encoding.Unicode.GetBytes(callInfo.ModemName);
			r.channelNameLength = (byte)r.channelName.Length;
			r.startDateTime = callInfo.DateTime.ToOADate();
			// Seconds are truncated, e.g. 61.9 s becomes 61.
			r.length = (int)callInfo.Duration.TotalSeconds;
			if (callInfo.CallType == CallType.Outgoing)
				r.ringType = 2;	// STATION_OUTGOING_CALL
			else if (callInfo.CallResult == CallResult.Missed)
				r.ringType = 4;	// STATION_UNK_INPROGRESS
			else
				r.ringType = 1;	// STATION_INCOMING_CALL
			string localPhone = callInfo.LocalPhone == null ? "" : callInfo.LocalPhone;
			string remotePhone = callInfo.RemotePhone == null ? "" : callInfo.RemotePhone;
			// The remote number is the caller on incoming calls and the callee on outgoing ones;
			// the local number takes the other side.
			r.phoneFrom = Encoding.ASCII.GetBytes(callInfo.CallType == CallType.Incoming ? remotePhone : localPhone);
			r.phoneFromLength = (byte)r.phoneFrom.Length;
			r.phoneTo = Encoding.ASCII.GetBytes(callInfo.CallType == CallType.Outgoing ? remotePhone : localPhone);
			r.phoneToLength = (byte)r.phoneTo.Length;
			r.ext = new byte[0];
			r.extLength = 0;
			r.co = new byte[0];
			r.coLength = 0;
			r.coType = 0;
			r.isFax = 0;
			r.adminOnly = 0;
			r.comment = new byte[0];
			r.commentLength = r.comment.Length;
			r.recDelBySMDRResult = 0;
			if (callInfo.RecordFilePath != null)
			{
				// The file name is the first 20 characters of the recording's name plus the data
				// identifier and ".wav"; names shorter than 20 characters make Substring throw.
				r.fileName = Encoding.ASCII.GetBytes(Path.GetFileName(callInfo.RecordFilePath).Substring(0, 20) + r.rdn + ".wav");
				r.fileNameLength = (byte)r.fileName.Length;
				r.isBodyFileExist = 1;
				r.bodyFile = File.ReadAllBytes(callInfo.RecordFilePath);
				r.bodyFileLength = (uint)r.bodyFile.Length;
			}
			else
			{
				r.fileName = new byte[0];
				r.fileNameLength = 0;
				r.isBodyFileExist = 0;
				r.bodyFile = new byte[0];
				r.bodyFileLength = 0;
			}
			// Must equal the array length produced by GetBytes; both use the same 70-byte fixed
			// part.
			r.size = (int)(70 + r.deviceNameLength + r.channelNameLength + r.phoneFromLength + r.phoneToLength + r.extLength + r.coLength + r.fileNameLength + r.commentLength + r.bodyFileLength);
			// The marker field carries the packet size in byte-swapped order.
			r.mark = (uint)IPAddress.NetworkToHostOrder(r.size);

			// отправляем данные
			TcpClient client = null;
			byte[] sendData = GetBytes(r);
			// The answer is read into a 12-byte buffer and only its length is logged; its content
			// is never inspected.
			byte[] receiveData = new byte[12];
			int acceptedLength = 0;
			try
			{
				client = new TcpClient(set.RemoteAddress, Convert.ToInt32(set.RemotePort));
				NetworkStream nstream = client.GetStream();
				// отправляем данные на сервер
				Log.Info("[RemoteUpload] -> Start upload to server " + set.RemoteAddress + ":" + Convert.ToInt32(set.RemotePort) + ", " + sendData.Length + " bytes.");
				nstream.Write(sendData, 0, sendData.Length);
				// считываем ответ от сервера
				try
				{
					if (nstream.CanRead)
					{
						do
						{
							// Keeps reading while more data is already buffered; each read
							// overwrites the same buffer.
							acceptedLength += nstream.Read(receiveData, 0, receiveData.Length);
						} while (nstream.DataAvailable);
					}
					Log.Info("[RemoteUpload] -> Read answer: " + acceptedLength + " bytes readed.");
				}
				catch
				{
					Log.Info("[RemoteUpload] -> Exception while reading answer from remote server!");
				}
			}
			catch (Exception ex)
			{
				Log.ErrorException("[RemoteUpload] -> Exception while sending data to remote server!", ex);
			}
			finally
			{
				Log.Info("[RemoteUpload] -> Close remote client.");
				if (client != null)
					client.Close();
			}
		}
	}
}
