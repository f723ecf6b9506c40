using System;
using Microsoft.Azure.Management.DataLake.Analytics.Models;

namespace DataLakeConsoleAppDotNet
{
    public class JobExtension
    {
        /// <summary>
        /// The JobBasicInformation object
        /// </summary>
        public JobInformation jobInformation;

        /// <summary>
        /// Get or set the url of the job
        /// </summary>
        public string jobUrl;

        /// <summary>
        /// Job name. 
        /// </summary>
        public string name;
        
        public JobExtension(JobInformation job, string jobUrlPrefix)
        {
            jobInformation = job;
            name = job.Name;
            try
            {
                // The prefix already ends where the job id belongs, so plain concatenation gives
                // the full job URL.
                jobUrl = jobUrlPrefix + jobInformation.JobId;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This is used for the list markers, such as refresh and more. It has no job information,
        /// and details is put into jobUrl.
        /// </summary>
        public JobExtension(string name, string details)
        {
            this.name = name;
            this.jobUrl = details;
        }
    }
}
