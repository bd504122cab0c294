namespace BusinessObjects
{
    public enum RubbishRemovalStatus
    {
        Ask,
        Success,
        Failure
    }

    public enum ObjectsType
    {
        Rubbish
    }

    public enum RegionObjectTypes
    {
        Rubbish
    }

    /// <summary>
    /// first byte of every message between the server and its clients
    /// </summary>
    public enum MessageFlag : byte
    {
        Subscribe = 1,
        Move,
        Unsubscribe,
        Bins,
        Event,
        EventFeedBack,
        QuizResult,
        Communicate,
        ChallengeRequest,
        ChallengeResponse,
        BuildQuestUpdate,
        Game,
        RubbishUpdate,
        Ping
    }

    /// <summary>
    /// first byte of the event messages, following the MessageFlag values
    /// </summary>
    public enum MessagesIds : byte
    {
        SupportRequest = 15,
        JoinEvent = 16
    }
}
