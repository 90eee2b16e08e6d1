/*
 * Builds and removes a small block definition. CreateBlockWithHatch adds a named block to the
 * caller's transaction. The block holds a closed four-sided outline and a solid hatch that fills
 * it, and nothing is added if the name is already taken. EraseBlockReferences locks the active
 * document and opens its own transaction. It passes that transaction to RemoveBlockReferences,
 * which erases the references to the block found directly in model space. AutoCAD runtime errors
 * are logged and not passed on by each method.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DalneNix.AutoCAD.StreetSmart.Utils;
using Autodesk.AutoCAD.Colors;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;



#pragma warning disable IDE0051
#pragma warning disable CA1416

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public class ConeBlock
    {
        /// <summary>
        /// The caller owns db and trans and must commit them for the block to persist. AutoCAD
        /// errors are logged and swallowed, so whatever was added before a failure stays in the
        /// caller's transaction.
        /// </summary>
        public static void CreateBlockWithHatch(Database db, Transaction trans, string blockName, string layerName, double zCoordinate)
        {
            try
            {
                BlockTable blockTable = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                // An existing definition with this name is left untouched, so later changes to the
                // shape below do not reach drawings that already contain the block.
                if (!blockTable.Has(blockName))
                {
                    BlockTableRecord btr = new BlockTableRecord { Name = blockName };
                    // The table was opened for read above and is upgraded to write only when a
                    // record actually has to be added.
                    blockTable.UpgradeOpen();
                    blockTable.Add(btr);
                    trans.AddNewlyCreatedDBObject(btr, true);

                    // Each raw size is divided by 4: width 0.2 gives 0.05, length 2 gives 0.5 and
                    // height 1.2 gives 0.3. The outline therefore spans x -0.025 to 0.025 at y 0,
                    // and x -0.25 to 0.25 at y 0.3, a trapezoid that widens away from the block
                    // origin.
                    double divider = 4;
                    double widthToReduce = 0.2;
                    double heightToReduce = 1.2;
                    double lengthToReduce = 2;

                    double widthToReduceDivided = widthToReduce / divider;
                    double lengthToReduceDivided = lengthToReduce / divider;
                    double heightToReduceDivided = heightToReduce / divider;

                    // Only the X and Y of these points reach the 2D polyline vertices below.
                    Point3d topLeft = new Point3d(-widthToReduceDivided / 2, 0, zCoordinate);
                    Point3d topRight = new Point3d(widthToReduceDivided / 2, 0, zCoordinate);
                    Point3d bottomRight = new Point3d(lengthToReduceDivided / 2, heightToReduceDivided, zCoordinate);
                    Point3d bottomLeft = new Point3d(-lengthToReduceDivided / 2, heightToReduceDivided, zCoordinate);

                    Polyline poly = new Polyline();
                    poly.AddVertexAt(0, new Point2d(topLeft.X, topLeft.Y), 0, 0, 0);
                    poly.AddVertexAt(1, new Point2d(topRight.X, topRight.Y), 0, 0, 0);
                    poly.AddVertexAt(2, new Point2d(bottomRight.X, bottomRight.Y), 0, 0, 0);
                    poly.AddVertexAt(3, new Point2d(bottomLeft.X, bottomLeft.Y), 0, 0, 0);
                    // The fifth vertex repeats the first, and Closed is also set, so the outline
                    // ends where it began.
                    poly.AddVertexAt(4, new Point2d(topLeft.X, topLeft.Y), 0, 0, 0);
                    poly.Closed = true;
                    poly.Layer = layerName;
                    // ACI 7 draws white or black depending on the background, while the hatch gets
                    // its own RGB fill colour.
                    poly.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                    btr.AppendEntity(poly);
                    trans.AddNewlyCreatedDBObject(poly, true);

                    Hatch hatch = new Hatch();
                    // The hatch is appended and registered before its pattern and loop are set,
                    // because the associative loop refers to the outline by ObjectId and both
                    // objects must be in the database.
                    btr.AppendEntity(hatch);
                    trans.AddNewlyCreatedDBObject(hatch, true);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    hatch.Color = Color.FromRgb(122, 175, 223);
                    hatch.Associative = true;
                    // The loop is given the polyline's ObjectId, so with Associative set the fill
                    // follows edits to the outline.
                    hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { poly.ObjectId });
                    hatch.EvaluateHatch(true);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ConeBlocks.CreateBlockWithHatch: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes its own document lock and transaction, so no caller transaction is needed. Only
        /// references are erased here, and the block definition stays in the table.
        /// </summary>
        public static void EraseBlockReferences(string blockName, bool eraseDefinition)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                ObjectId btrId = ObjectId.Null;
                // Changing the database from outside a command context needs a document lock.
                // first lock the document
                using (Application.DocumentManager.MdiActiveDocument.LockDocument())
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
                        }
                        // Commit runs even when the block is absent. It also runs after
                        // RemoveBlockReferences has logged a failure, which keeps any references
                        // that were erased before the failure.
                        erasetr.Commit();
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ConeBlocks.EraseBlockReferences: " + e.Message);
            }
        }

        /// <summary>
        /// Scans only the model space of db, so references in layouts or nested inside other blocks
        /// are kept. It does not commit, because tr belongs to the caller.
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
                            // Matching is by the definition's ObjectId, so a reference to a block
                            // with a similar name is not touched.
                            if (blockReference != null && blockReference.BlockTableRecord == blockId)
                            {
                                // Only matched references are upgraded to write, which keeps write
                                // opens limited to the entities being erased.
                                blockReference.UpgradeOpen();
                                blockReference.Erase();
                            }
                        }
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ConeBlocks.RemoveBlockReferences: " + e.Message);
            }
        }

    }



}
