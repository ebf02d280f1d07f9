using System.Net.WebSockets;

namespace Storage.Server.ChatServer.Web;

///<summary>
///Methods for reading from sockets
///</summary>
public static class SocketExt
{
	///<summary>
	///Reads bytes from the client socket
	///</summary>
	///<param name="clientSocket">Client socket to read from</param>
	///<param name="receiveBufferSize">Maximum size of the array to read - default is 1024 * 2</param>
	///<returns>The bytes read from the socket</returns>
	public static byte[] ReadBytes(this WebSocket clientSocket, int receiveBufferSize = 1024 * 2)
		=> ReadBytes(clientSocket, out _, receiveBufferSize);

	/// <summary>
	/// Blocks the calling thread until a whole message arrives. The limit covers the total of all
	/// frames, so a 4096 limit rejects a message whose frames add up to 4097 bytes even if each
	/// frame is small.
	/// </summary>
	public static byte[] ReadBytes(this WebSocket clientSocket, out WebSocketCloseStatus? status, int receiveBufferSize = 1024 * 2)
	{
		ArgumentNullException.ThrowIfNull(clientSocket);
		status = null;
		List<byte> result = new List<byte>(receiveBufferSize);
		WebSocketReceiveResult res = null;
		do
		{
			ArraySegment<byte> buffer = WebSocket.CreateClientBuffer(receiveBufferSize, receiveBufferSize);
			Task<WebSocketReceiveResult> task = clientSocket.ReceiveAsync(buffer, CancellationToken.None);
			task.Wait();
			res = task.Result;
			// Oversized messages abort the socket rather than closing it and return an empty array
			// with status MessageTooBig, so callers must check status before trusting the bytes.
			if (result.Count + res.Count > receiveBufferSize)
			{
				status = WebSocketCloseStatus.MessageTooBig;
				clientSocket.Abort();
				return Array.Empty<byte>();
			}

			if (res.EndOfMessage)
				result.AddRange(buffer.ToArray().Take(res.Count));
			else
				result.AddRange(buffer.ToArray().Take(res.Count));

			// A close frame ends with EndOfMessage set, so the loop exits and the caller sees the
			// close status along with whatever bytes were read.
			if (res.CloseStatus.HasValue)
				status = res.CloseStatus;
		} while (!res.EndOfMessage);

		return result.ToArray();
	}
}
