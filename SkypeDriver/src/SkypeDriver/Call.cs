/*
 * Holds the state of each call the driver knows of, together with a process-wide registry of calls
 * that is guarded by the list's SyncRoot. A Call adds itself to the registry in its constructor.
 * It stays visible to FindCall, GetAllCalls, GetConferenceCalls and NumberOfCalls until DeleteCall
 * removes it, so a call that is never deleted keeps turning up in every lookup. The state changes
 * through SetCallState, while the call's direction is fixed when the call is created.
 */
using System.Collections;

namespace SkypeDriver
{
    enum CallState
    {
        IncomingRing,
        IncomingRingInProgressPending,
        InProgress,
        InProgressPending,
        OnHoldPending,
        OnLocalHold,
        OutgoingRing,
        FinishPending
    }

    enum CallType
    {
        IncomingCall,
        OutgoingCall
    }

    /// <summary>
    /// A call known to the driver. Every call is kept in a static list from its creation until
    /// DeleteCall, so that the call manager can look calls up by id or state.
    /// </summary>
    class Call
    {
        private static readonly ArrayList calls = new ArrayList();

        private CallState callState;
        private readonly CallType callType;

        public string partnerDisplayName = "";
        public string calledParty = "";
        public bool onRemotehold;
        /// <summary>
        /// A value of zero or less means the call is in no conference, as IsConferenceCall reads
        /// it.
        /// </summary>
        public int conferenceId;

        public Call(int callId, CallState callState, CallType callType)
        {
            CallId = callId;
            this.callState = callState;
            this.callType = callType;

            // The call is registered before the constructor returns, so other threads can find it
            // as soon as it exists.
            lock (calls.SyncRoot)
            {
                calls.Add(this);
            }
        }

        public int CallId { get; private set; }

        public CallState GetCallState()
        {
            return callState;
        }

        public void SetCallState(CallState newCallState)
        {
            callState = newCallState;
        }

        public CallType GetCallType()
        {
            return callType;
        }

        public bool IsConferenceCall()
        {
            return conferenceId > 0;
        }

        public void DeleteCall()
        {
            lock (calls.SyncRoot)
            {
                calls.Remove(this);
            }
        }

        public override string ToString()
        {
            return string.Format("Call {0}: {1}, {2}, partner '{3}', conference {4}", CallId, callState, callType, calledParty, conferenceId);
        }

        /// <summary>
        /// Ids are not checked for uniqueness when a call is created, so if an id repeats, the call
        /// added first is returned; an unknown id gives null.
        /// </summary>
        public static Call FindCall(int callId)
        {
            lock (calls.SyncRoot)
            {
                foreach (Call call in calls)
                {
                    if (call.CallId == callId)
                        return call;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the earliest-added call in that state, so with two calls on local hold,
        /// GetNextOnHoldCall gets the one created first.
        /// </summary>
        public static Call FindCall(CallState state)
        {
            lock (calls.SyncRoot)
            {
                foreach (Call call in calls)
                {
                    if (call.callState == state)
                        return call;
                }
            }
            return null;
        }

        /// <summary>
        /// A copy of the list, so that callers may delete calls while they walk it.
        /// </summary>
        public static ArrayList GetAllCalls()
        {
            lock (calls.SyncRoot)
            {
                return new ArrayList(calls);
            }
        }

        public static Call GetNextOnHoldCall()
        {
            return FindCall(CallState.OnLocalHold);
        }

        /// <summary>
        /// Walks a copy made under the lock. Passing 0 returns every call that is in no conference,
        /// because each call starts with conferenceId 0.
        /// </summary>
        public static ArrayList GetConferenceCalls(int conferenceId)
        {
            ArrayList conferenceCalls = new ArrayList();
            foreach (Call call in GetAllCalls())
            {
                if (call.conferenceId == conferenceId)
                    conferenceCalls.Add(call);
            }
            return conferenceCalls;
        }

        /// <summary>
        /// The count holds only at the moment of the call, since other threads may add or delete
        /// calls right after the lock is released.
        /// </summary>
        public static int NumberOfCalls()
        {
            lock (calls.SyncRoot)
            {
                return calls.Count;
            }
        }
    }
}
