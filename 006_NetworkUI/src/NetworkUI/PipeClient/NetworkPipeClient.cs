/*
 * Turns network commands into PipeData messages written through the pipe connection that
 * PipeClientBase provides. Every method sets a NetworkCommandID, fills a 650-byte payload when the
 * command takes arguments, and hands the message to protocol.Write, returning its result, or false
 * when protocol is null. Integers are copied with BitConverter, so they use the machine's byte
 * order. Replies are not read here; they reach subscribers of DataReceived, such as MainControl.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PipeClient;

namespace NetworkUI.PipeClient
{
    /// <summary>
    /// Command ids sent in PipeData.commandId; MainControl switches on the same ids when replies
    /// arrive.
    /// </summary>
    public enum NetworkCommandID
    {
        COMMAND_INIT_NETWORK        = 193,
        COMMAND_APPLICATION_DETAIL  = 194,
        COMMAND_GET_ADAPTER         = 195,
        COMMAND_SET_PRIORITY        = 196,
        COMMAND_SET_BLOCKED         = 197,
        COMMAND_SET_MODE            = 198,
        COMMAND_INIT_DUALFORCE      = 199,
        COMMAND_SET_DUALFORCE       = 200,
        COMMAND_DUALFORCE_STATE     = 201
    }

    public class NetworkPipeClient : PipeClientBase, INetworkCommand
    {
        public NetworkPipeClient(string path) : base(path)
        {
        }

        public bool SetMode(int mode)
        {
            PipeData data = new PipeData();
            data.commandId = (int)NetworkCommandID.COMMAND_SET_MODE;
            // The int mode fills bytes 0–3; the remaining 646 bytes stay zero.
            data.Data = new byte[650];

            byte[] mode_arr = BitConverter.GetBytes(mode);
            mode_arr.CopyTo(data.Data, 0);

            if (protocol != null)
            {
                return protocol.Write(data);
            }

            return false;
        }

        public bool GetAdapter()
        {
            PipeData data = new PipeData();
            // Only the command id is set; Data is left unassigned.
            data.commandId = (int)NetworkCommandID.COMMAND_GET_ADAPTER;

            if (protocol != null)
            {
                return protocol.Write(data);
            }

            return false;
        }

        /// <summary>
        /// Payload: the 8-byte order at bytes 0–7, then the 4-byte level at 8–11. order has the
        /// same width as the ItemOrder value read from application detail replies.
        /// </summary>
        public bool SetPriority(ulong order, int pri_lvl)
        {
            int index = 0;
            PipeData data = new PipeData();
            data.commandId = (int)NetworkCommandID.COMMAND_SET_PRIORITY;
            data.Data = new byte[650];

            byte[] order_arr = BitConverter.GetBytes(order);
            order_arr.CopyTo(data.Data, index);

            index += 8;

            byte[] pri_arr = BitConverter.GetBytes(pri_lvl);
            pri_arr.CopyTo(data.Data, index);

            if (protocol != null)
            {
                return protocol.Write(data);
            }

            return false;
        }

        /// <summary>
        /// Same layout as SetPriority, with the block value at bytes 8–11.
        /// </summary>
        public bool SetBlocked(ulong order, int block)
        {
            int index = 0;

            PipeData data = new PipeData();
            data.commandId = (int)NetworkCommandID.COMMAND_SET_BLOCKED;
            data.Data = new byte[650];

            byte[] order_arr = BitConverter.GetBytes(order);
            order_arr.CopyTo(data.Data, index);

            index += 8;

            byte[] blk_arr = BitConverter.GetBytes(block);
            blk_arr.CopyTo(data.Data, index);

            if (protocol != null)
            {
                return protocol.Write(data);
            }

            return false;
        }

        public bool InitDualforce()
        {
            PipeData data = new PipeData();
            data.commandId = (int)NetworkCommandID.COMMAND_INIT_DUALFORCE;

            if (protocol != null)
            {
                return protocol.Write(data);
            }

            return false;
        }

        /// <summary>
        /// arr needs at least four elements, written as 4-byte ints at offsets 0, 4, 8 and 12,
        /// matching the four values read from a COMMAND_INIT_DUALFORCE reply; a shorter array
        /// throws IndexOutOfRangeException before anything is sent, and a null array throws
        /// NullReferenceException.
        /// </summary>
        public bool SetDualforce(int[] arr)
        {
            int index = 0;

            PipeData data = new PipeData();
            data.commandId = (int)NetworkCommandID.COMMAND_SET_DUALFORCE;
            data.Data = new byte[650];

            byte[] idx1_arr = BitConverter.GetBytes(arr[0]);
            idx1_arr.CopyTo(data.Data, index);

            index += 4;

            byte[] idx2_arr = BitConverter.GetBytes(arr[1]);
            idx2_arr.CopyTo(data.Data, index);

            index += 4;
            byte[] idx3_arr = BitConverter.GetBytes(arr[2]);
            idx3_arr.CopyTo(data.Data, index);

            index += 4;
            byte[] idx4_arr = BitConverter.GetBytes(arr[3]);
            idx4_arr.CopyTo(data.Data, index);

            if (protocol != null)
            {
                return protocol.Write(data);
            }

            return false;
        }

        public bool DualforceState()
        {
            // Sends only the command id, like GetAdapter and InitDualforce.
            PipeData data = new PipeData();
            data.commandId = (int)NetworkCommandID.COMMAND_DUALFORCE_STATE;

            if (protocol != null)
            {
                return protocol.Write(data);
            }

            return false;
        }
    }
}
