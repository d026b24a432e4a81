/*
 * Builds the list of background services to run, reading Configuration.Instance once per check.
 * Each enabled upload type gets a pair of uploaders: one watches its input directory at the
 * configured interval, and one watches its retry directory at a fixed 120. Status types use a
 * status*.xml file pattern, pods and signatures take every file, and the dimension-check types use
 * RENVARELUploader, which takes no pattern. Pod downloads and cleanup add one service each. When
 * nothing is enabled the returned list is empty.
 */
using System.Collections.Generic;
using File_Transfer_Manager.Cleanup;
using File_Transfer_Manager.Combined;
using File_Transfer_Manager.Download;

namespace File_Transfer_Manager
{
    class ServiceFactory
    {
        /// <summary>
        /// Services are added in a fixed order: statuses, dimension checks, pods, signatures, hub
        /// statuses, hub dimension checks, pod download, then cleanup.
        /// </summary>
        public static IEnumerable<ServiceBase> CreateServices()
        {
            var services = new List<ServiceBase>();

            // This poll interval is shared by every retry-directory uploader and does not depend
            // on each type's own Interval setting.
            var failureInterval = 120;
            if (Configuration.Instance.Setting(Configuration.ProcessType.Statuses).IsEnabled)
            {
                // Interval is stored as ulong in SettingsInformation and is cast to int for the
                // constructor.
                var statusDIRUploader = new StandardFTPUploader(Configuration.Instance.Setting(Configuration.ProcessType.Statuses).InputDirectory,
                    (int)Configuration.Instance.Setting(Configuration.ProcessType.Statuses).Interval, "status*.xml", Configuration.ProcessType.Statuses);
                services.Add(statusDIRUploader);

                // The retry uploader has the same pattern and process type as the input uploader;
                // only its directory and interval differ.
                var statusERRUploader = new StandardFTPUploader(Configuration.Instance.Setting(Configuration.ProcessType.Statuses).RetryDirectory,
                    failureInterval, "status*.xml", Configuration.ProcessType.Statuses);
                services.Add(statusERRUploader);
            }
            if (Configuration.Instance.Setting(Configuration.ProcessType.DimensionChecks).IsEnabled)
            {
                // Dimension checks use RENVARELUploader, whose constructor takes no file pattern.
                var renvarelDIRUploader = new RENVARELUploader(Configuration.Instance.Setting(Configuration.ProcessType.DimensionChecks).InputDirectory,
                    (int)Configuration.Instance.Setting(Configuration.ProcessType.DimensionChecks).Interval, Configuration.ProcessType.DimensionChecks);
                services.Add(renvarelDIRUploader);

                var renvarelERRUploader = new RENVARELUploader(Configuration.Instance.Setting(Configuration.ProcessType.DimensionChecks).RetryDirectory,
                    failureInterval, Configuration.ProcessType.DimensionChecks);
                services.Add(renvarelERRUploader);
            }

            if (Configuration.Instance.Setting(Configuration.ProcessType.Pods).IsEnabled)
            {
                // *.* matches every file in the directory, not only ones with a particular
                // extension.
                var podsDIRUploader = new StandardFTPUploader(Configuration.Instance.Setting(Configuration.ProcessType.Pods).InputDirectory,
                    (int)Configuration.Instance.Setting(Configuration.ProcessType.Pods).Interval, "*.*", Configuration.ProcessType.Pods);
                services.Add(podsDIRUploader);

                var podsERRUploader = new StandardFTPUploader(Configuration.Instance.Setting(Configuration.ProcessType.Pods).RetryDirectory,
                    failureInterval, "*.*", Configuration.ProcessType.Pods);
                services.Add(podsERRUploader);
            }

            if (Configuration.Instance.Setting(Configuration.ProcessType.Signatures).IsEnabled)
            {
                var signaturesDIRUploader = new StandardFTPUploader(Configuration.Instance.Setting(Configuration.ProcessType.Signatures).InputDirectory,
                    (int)Configuration.Instance.Setting(Configuration.ProcessType.Signatures).Interval, "*.*", Configuration.ProcessType.Signatures);
                services.Add(signaturesDIRUploader);

                var signaturesERRUploader = new StandardFTPUploader(Configuration.Instance.Setting(Configuration.ProcessType.Signatures).RetryDirectory,
                    failureInterval, "*.*", Configuration.ProcessType.Signatures);
                services.Add(signaturesERRUploader);
            }

            // A missing hub statuses setting is treated the same as a disabled one, so
            // configurations without this entry still start. The first four types are read without
            // a null check.
            if (Configuration.Instance.Setting(Configuration.ProcessType.HubStatuses) != null 
                && Configuration.Instance.Setting(Configuration.ProcessType.HubStatuses).IsEnabled)
            {
                var stagingHubStatusesDIRUploader = new StandardFTPUploader(Configuration.Instance.Setting(Configuration.ProcessType.HubStatuses).InputDirectory,
                    (int)Configuration.Instance.Setting(Configuration.ProcessType.HubStatuses).Interval, "status*.xml", Configuration.ProcessType.HubStatuses);
                services.Add(stagingHubStatusesDIRUploader);

                var stagingHubStatusesERRUploader = new StandardFTPUploader(Configuration.Instance.Setting(Configuration.ProcessType.HubStatuses).RetryDirectory,
                    failureInterval, "status*.xml", Configuration.ProcessType.HubStatuses);
                services.Add(stagingHubStatusesERRUploader);
            }

            if (Configuration.Instance.Setting(Configuration.ProcessType.HubDimensionChecks) != null 
                && Configuration.Instance.Setting(Configuration.ProcessType.HubDimensionChecks).IsEnabled)
            {
                var hubdmcDIRUploader = new RENVARELUploader(Configuration.Instance.Setting(Configuration.ProcessType.HubDimensionChecks).InputDirectory,
                    (int)Configuration.Instance.Setting(Configuration.ProcessType.HubDimensionChecks).Interval, Configuration.ProcessType.HubDimensionChecks);
                services.Add(hubdmcDIRUploader);

                var hubdmcERRUploader = new RENVARELUploader(Configuration.Instance.Setting(Configuration.ProcessType.HubDimensionChecks).RetryDirectory,
                    failureInterval, Configuration.ProcessType.HubDimensionChecks);
                services.Add(hubdmcERRUploader);
            }

            if (Configuration.Instance.Setting(Configuration.ProcessType.PodDownload) != null
                && Configuration.Instance.Setting(Configuration.ProcessType.PodDownload).IsEnabled)
            {
                // Pod downloads get a single service with no retry-directory counterpart;
                // DownloadService receives only the interval.
                var podDownload = new DownloadService(
                    (int) Configuration.Instance.Setting(Configuration.ProcessType.PodDownload).Interval);
                services.Add(podDownload);
            }

            // Cleanup is switched by its own CleanUpServiceSettings rather than by a ProcessType
            // setting, and it always runs with a fixed interval of 3600.
            if (Configuration.Instance.CleanUpServiceSettings.IsEnabled)
            {
                var cleanUpService = new CleanUpService(3600);
                services.Add(cleanUpService);
            }

            return services;
        }
    }
}
