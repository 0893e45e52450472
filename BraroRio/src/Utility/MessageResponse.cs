/*
 * Wraps a list of UserMessage items; the list is null until assigned.
 */
using System.Collections.Generic;

namespace BraroRio.Utility
{
    public class MessageResponse
    {
        public List<UserMessage> response { get; set; }
    }
}
