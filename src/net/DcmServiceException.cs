/*
 * Carries a DIMSE status code plus optional error, action-type and event-type IDs, and copies them
 * into a response Command through WriteTo. The status is fixed at construction, while the three
 * IDs start at -1 and can be set later. WriteTo always writes the status. It writes the message as
 * an error comment only when the message is non-empty, and each ID only when it has been set to
 * zero or more.
 */
using System;
using RenbeBex.data;
using RenbeBex.dict;

namespace RenbeBex.net
{
    public class DcmServiceException : Exception 
    {
        private readonly int status;
        /// <summary>
        /// -1 means not set. WriteTo skips any ID below zero, so assigning a negative value also
        /// keeps that element out of the command.
        /// </summary>
        private int errorID = -1;
        private int actionTypeID = -1;
        private int eventTypeID = -1;

        public virtual int Status 
        {
            get 
            {
                return status;
            }
        }

        public virtual int ErrorID
        {
            get 
            { 
                return errorID;
            }
            set 
            {
                errorID = value; 
            }
        }

        public virtual int EventTypeID
        {
            get 
            { 
                return eventTypeID;
            }
            set 
            {
                eventTypeID = value;
            }
        }

        public virtual int ActionTypeID
        {
            get 
            {
                return actionTypeID;
            }
            set
            {
                actionTypeID = value; 
            }
        }

        public DcmServiceException(int status) 
        {
            this.status = status;
        }

	    public DcmServiceException(int status, string msg) :base(msg) 
        {
	        this.status = status;
	    }

	    public DcmServiceException(int status, string msg, Exception cause) :base(msg, cause) 
        {
	        this.status = status;
	    }

	    /// <summary>
	    /// The base gets an empty message, so WriteTo writes no ErrorComment for an exception built
	    /// this way.
	    /// </summary>
	    public DcmServiceException(int status, Exception cause) :base("",cause) 
        {
	        this.status = status;
	    }

        /// <summary>
        /// Throws ArgumentNullException on a null command before writing anything.
        /// </summary>
        public virtual void WriteTo(Command cmd) 
        {
			if (cmd == null)
				throw new ArgumentNullException("cmd");
            cmd.PutUS(Tags.Status, status);
            string message = Message;
            if (message != null && message.Length > 0) {
                // LO values hold at most 64 characters, so a 100-character message is cut to its
                // first 64 and a 40-character one goes in whole.
                cmd.PutLO(Tags.ErrorComment, message.Length > 64
                        ? message.Substring(0, 64)
                        : message);
            }
            if (errorID >= 0) {
                cmd.PutUS(Tags.ErrorID, errorID);
            }
            if (actionTypeID >= 0) {
                cmd.PutUS(Tags.ActionTypeID, actionTypeID);
            }
            if (eventTypeID >= 0) {
                cmd.PutUS(Tags.EventTypeID, eventTypeID);
            }
        }
    }
}
