/*
 * Declares the EvviTia Program class, which has no members.
 */
using DataControllers;
using DataObjects;
using DataObjects.Model;
using DalmeTro;
using System.Configuration.Install;
using System.ServiceModel;
using System.ServiceProcess;
using Dto;
using FileShredder;
using SparkPost;
using Utils;

using static DataControllers.RequestStatus;

namespace EvviTia
{
    public class Program
    {
    }
}
