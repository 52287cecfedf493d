/*
 * Per-operation log object: the constructor, Finished and AccessDenied do nothing, and only Failed
 * writes " - FAILED" to the console, without a newline.
 */
using DataControllers;
using DataObjects;
using DataObjects.Model;
using System;
using Utils;

namespace EvviTia
{
    class Log
    {
        DateTime start;

        public Log(string message)
        {

        }

        public void Finished()
        {
            
        }

        public void AccessDenied()
        {
            
        }

        public void Failed()
        {
            Console.Write(" - FAILED");
        }
    }
}
