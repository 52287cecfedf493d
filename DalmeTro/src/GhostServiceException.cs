/*
 * Serializable exception type that adds no members or state to Exception.
 */
using System;

namespace DalmeTro
{
    [Serializable]
    public class GhostServiceException : Exception
    {
        public GhostServiceException()
        {            
        }


    }
}
