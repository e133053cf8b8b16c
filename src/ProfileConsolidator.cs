/*
 * Copies modules from one ProfileOperator into another inside a single import transaction,
 * appending failures to a log file in the importer's location. It gathers the ids the importer
 * reports missing plus, for each lookup class of which the importer holds no module, every
 * exporter module of that class. Each id is then imported with its dependency tree, walked breadth
 * first. The callback is polled before each id and each queued module; returning false stops the
 * walk, and whatever was imported is still committed.
 */
using System;
using System.IO;
using B = Agilent.B1500.Library;
using System.Collections.Generic;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library {
    public static class ProfileConsolidator {
        /// <summary>
        /// Classes whose modules are pulled from the exporter when the importer holds none of that
        /// class.
        /// </summary>
        private static readonly Guid[] lookups = {
            new Guid("{92C71CBF-FF12-4CD8-A52C-3D1FEBC6B208}")
        };

        /// <summary>
        /// The StreamWriter opens it in append mode, so earlier runs' entries are kept.
        /// </summary>
        public const string LogFileName = ".consolidation.log";

        public delegate bool Callback();

        public static void Consolidate(ProfileOperator exporter, ProfileOperator importer, Callback callback) {
            if (exporter == null || importer == null) { throw new ArgumentNullException(); }

            using (TextWriter logger = new StreamWriter(System.IO.Path.Combine(importer.Location, LogFileName), true)) {
                // A null callback becomes one that always continues.
                Consolidate(exporter, importer, logger, (callback == null) ? delegate { return true; } : callback);
            }
        }

        /// <summary>
        /// An id the exporter lacks and a single failing import are logged and skipped; any other
        /// exception rolls the transaction back, is logged and rethrown.
        /// </summary>
        private static void Consolidate(ProfileOperator exporter, ProfileOperator importer, TextWriter logger, Callback callback) {
            ProfileOperator.ITransaction transaction = importer.Transact();
            try {
                List<Guid> missingIds = LookUp(exporter, importer);
                for (int i = 0; i < missingIds.Count && callback(); i++) {
                    Guid missingId = missingIds[i];

                    if (!exporter.Contains(missingId)) {
                        logger.WriteLine(string.Format("Failed in look-up: {0}", missingId.ToString()));
                        continue;
                    }
                    Queue<Guid> list = new Queue<Guid>();
                    list.Enqueue(missingId);
                    while (list.Count > 0 && callback()) {
                        Guid id = list.Dequeue();
                        ModuleInfo info = exporter.GetModuleInfoByModuleId(id);
                        List<Guid> children = exporter.GetDependentModules(id);
                        try {
                            importer.Import(exporter.Location, info, children);
                        }
                        catch (Exception ex) { logger.WriteLine(ex); }
                        
                        // Children are queued even when their parent's import failed.
                        for (int j = 0; j < children.Count;j++ ) {
                            list.Enqueue(children[j]);
                        }
                    }
                }
                transaction.Commit();
            }
            catch (Exception ex) {
                transaction.Rollback();
                logger.WriteLine(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Example: the importer holds no module of a lookup class and the exporter holds three;
        /// all three ids are appended after the missing ones, and no duplicates are removed.
        /// </summary>
        private static List<Guid> LookUp(ProfileOperator exporter, ProfileOperator importer) {
            // unconditionally include missing modules
            List<Guid> missingIds = importer.GetMissingModules();

            // look-ups
            for (int i = 0; i < lookups.Length; i++) {
                Guid lookupId = lookups[i];
                List<ModuleInfo> list = importer.GetModuleInfoByClassId(lookupId);

                if (list.Count <= 0) {
                    // NOTE: search modules in repository from newest to oldest
                    list = exporter.GetModuleInfoByClassId(lookupId);

                    for (int index = 0; index < list.Count; index++) {
                        missingIds.Add(list[index].ModuleId);
                    }
                }
            }
            return missingIds;
        }
    }
}
