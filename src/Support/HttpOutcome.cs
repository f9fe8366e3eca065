namespace SOLNOTEC.Support
{
    /// <summary>What became of a call through <see cref="SOLNOTECHttp"/>.</summary>
    public enum HttpOutcome
    {
        /// <summary>Nothing answered: no connection, a timeout or a bad address.</summary>
        NoAnswer,
        /// <summary>2xx.</summary>
        Ok,
        /// <summary>401 or 403: the credentials were refused.</summary>
        Refused,
        /// <summary>429 or 5xx: try again later.</summary>
        Later,
        /// <summary>Any other answer.</summary>
        Failed
    }
}
