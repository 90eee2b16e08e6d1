/*
 * Maintains a marker block. CreateBlockWithHatch rebuilds the named definition in the caller's
 * transaction on every call. It first erases any old definition and its references, then draws
 * either a solid sphere or a hatched circle depending on the user's Is3D setting.
 * EraseBlockReferences takes a document lock and waits on a helper before starting its own
 * transaction. It then erases the block's model space references through RemoveBlockReferences and
 * can also erase the definition. CreateBlockWithHatch and RemoveBlockReferences log their errors
 * and then rethrow them.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DalneNix.AutoCAD.StreetSmart.Utils;
using Autodesk.AutoCAD.Colors;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

#pragma warning disable IDE0051

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public static class MarkerBlock
    {

        /// <summary>
        /// An existing definition is replaced on every call, so a change to the 3D setting takes
        /// effect. Every existing reference is erased with it, and the drawing shows no markers
        /// until new references are inserted.
        /// </summary>
        public static void CreateBlockWithHatch(Database db, Transaction trans, string blockName, string layerName)
        {
            try
            {
                // Settings are reloaded on each call, so the current Is3D value decides the
                // geometry.
                Settings.UserSettings userSettings = new Settings.UserSettings();
                userSettings.Refresh();

                BlockTable blockTable = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                if (blockTable.Has(blockName))
                {
                    ObjectId blockId = blockTable[blockName];

                    BlockTableRecord btr = trans.GetObject(blockId, OpenMode.ForWrite) as BlockTableRecord;
                    if (btr != null)
                    {
                        // Every direct reference to the old definition is erased first, wherever
                        // it is placed, and only then the definition itself.
                        foreach (ObjectId id in btr.GetBlockReferenceIds(true, false))
                        {
                            var e = trans.GetObject(id, OpenMode.ForWrite) as Entity;
                            e?.Erase();
                        }
                        btr.Erase();
                    }
                }
                // The new record reuses the same name and is added after the old one was erased in
                // this transaction.
                BlockTableRecord newBtr = new BlockTableRecord { Name = blockName };
                blockTable.UpgradeOpen();
                blockTable.Add(newBtr);
                trans.AddNewlyCreatedDBObject(newBtr, true);
                Point3d origin = new Point3d(0, 0, 0);

                if (userSettings.Is3D)
                {
                    // CreateSphere centres the solid on the block origin, so the 0.6 radius
                    // matches the 2D circle below.
                    Solid3d sphere = new Solid3d();
                    sphere.SetDatabaseDefaults();
                    sphere.CreateSphere(0.6);
                    sphere.Color = Color.FromRgb(122, 175, 223);
                    sphere.Layer = layerName;
                    newBtr.AppendEntity(sphere);
                    trans.AddNewlyCreatedDBObject(sphere, true);
                }
                else
                {
                    // A radius of 0.6 about the origin gives a disc 1.2 units across.
                    double radius = 0.6;
                    Circle circle = new Circle(origin, Vector3d.ZAxis, radius)
                    {
                        Color = Color.FromColorIndex(ColorMethod.ByAci, 7),
                        Layer = layerName
                    };

                    newBtr.AppendEntity(circle);
                    trans.AddNewlyCreatedDBObject(circle, true);

                    // The hatch is put in the database before its loop is set, so the circle's
                    // ObjectId can be used and the fill stays associative.
                    Hatch hatch = new Hatch();
                    newBtr.AppendEntity(hatch);
                    trans.AddNewlyCreatedDBObject(hatch, true);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    hatch.Color = Color.FromRgb(122, 175, 223);
                    hatch.Associative = true;
                    hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { circle.ObjectId });
                    hatch.EvaluateHatch(true);
                }
            }
            catch (Exception e)
            {
                // Logged and passed on, so the caller aborts its transaction rather than commit a
                // half-built marker block.
                Utils.Logger.LogAction(Logger.LogLev.LogError,"Unexpected Error CreateBlockWithHatch: "+e.Message);
                throw;
            }
        }


        /// <summary>
        /// Works on the active document. eraseDefinition decides whether the block record itself is
        /// erased once its model space references are gone.
        /// </summary>
        public static void EraseBlockReferences(string blockName, bool eraseDefinition)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                ObjectId btrId = ObjectId.Null;

                // This result gates all changes. When it is false, the document is still locked
                // and released, but no transaction starts and nothing is erased.
                bool readyForLock = AutoCADHelpers.WaitForTransactionToFinish(doc, 100, 5000);
                // first lock the document
                using (Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    if (readyForLock)
                    {
                        // then start a transaction for changing database objects
                        using (Transaction erasetr = db.TransactionManager.StartTransaction())
                        {
                            BlockTable blockTable = erasetr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                            if (blockTable.Has(blockName) == true)
                            {
                                btrId = blockTable[blockName];
                                var blockTableRecord = erasetr.GetObject(btrId, OpenMode.ForWrite) as BlockTableRecord;
                                RemoveBlockReferences(db, erasetr, blockTableRecord.ObjectId);
                                // Anonymous blocks and layout records are never erased here, even
                                // when eraseDefinition is true.
                                if (!blockTableRecord.IsAnonymous && !blockTableRecord.IsLayout)
                                {
                                    if (eraseDefinition)
                                    {
                                        blockTableRecord.Erase();
                                    }
                                }
                            }
                            // If RemoveBlockReferences rethrows, this line is skipped and
                            // disposing the uncommitted transaction rolls back any erasures. The
                            // error is then logged by the catch below.
                            erasetr.Commit();
                        }
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Logger.LogAction(Logger.LogLev.LogError, "MarkerBlocks.EraseBlockReferences: " + e.Message);
            }
        }

        /// <summary>
        /// Scans only the model space of db, so references in layouts or nested blocks stay. The
        /// caller owns tr and decides whether to commit.
        /// </summary>
        public static void RemoveBlockReferences(Database db, Transaction tr, ObjectId blockId)
        {
            try
            {
                BlockTable blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                if (modelSpace != null)
                {
                    foreach (ObjectId entityId in modelSpace)
                    {
                        // Opened for read: other entities may sit on locked layers.
                        if (tr.GetObject(entityId, OpenMode.ForRead) is Entity entity && entity is BlockReference blockReference)
                        {
                            // Matching is by the definition's ObjectId, not by the block name.
                            if (blockReference != null && blockReference.BlockTableRecord == blockId)
                            {
                                blockReference.UpgradeOpen();
                                blockReference.Erase();
                            }
                        }
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Logger.LogAction(Logger.LogLev.LogError, "MarkerBlocks.EraseBlockReferences: " + e.Message);
                // Passed on, so the caller does not commit or erase the definition while
                // references remain.
                throw;
            }
        }
    }
}
