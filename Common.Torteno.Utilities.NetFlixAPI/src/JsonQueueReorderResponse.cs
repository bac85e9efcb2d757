/*
 * ReorderQueue reads result and throws QueueException when it is false.
 */
using Microsoft.MediaCenter.UI;

namespace Common.Torteno.Utilities.NetFlixAPI
{
    public struct JsonQueueReorderResponse
    {
        public bool result;
    }
}
