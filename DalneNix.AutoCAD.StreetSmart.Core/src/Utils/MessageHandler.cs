using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    /// <summary>
    /// Owns the running viewer program. Lines come and go as one JSON object each: what the viewer
    /// writes is handled on AutoCAD's thread when it is idle, and Send writes to the viewer.
    /// </summary>
    public class MessageHandler : IDisposable
    {
        /// <summary>The layer the recordings use; the cone and measurements are drawn on it too.</summary>
        private const string LayerName = "Cyclomedia";
        private const string ConeBlockName = "Cone";

        private readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
        /// <summary>What each measurement, by its id, drew last.</summary>
        private readonly Dictionary<string, ObjectId[]> measured = new Dictionary<string, ObjectId[]>();
        private Process viewer;

        /// <summary>
        /// The add-in may create its handler before the user settings exist; it then reads the
        /// stored ones.
        /// </summary>
        public MessageHandler(UserSettings userSettings)
        {
            UserSettings = userSettings ?? new UserSettings();
        }

        public UserSettings UserSettings { get; }

        public bool IsViewerRunning => viewer != null && !viewer.HasExited;

        /// <summary>
        /// Takes over a started viewer whose standard input and output are redirected.
        /// </summary>
        public void Attach(Process process)
        {
            viewer = process;
            process.EnableRaisingEvents = true;
            process.Exited += (sender, e) => ConeState.Reset();
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    received.Enqueue(e.Data);
                }
            };
            process.BeginOutputReadLine();
            Application.Idle -= HandleReceived;
            Application.Idle += HandleReceived;
        }

        /// <summary>
        /// Writes the message to the viewer as one line. Without a running viewer it is dropped.
        /// </summary>
        public void Send(JObject message)
        {
            if (!IsViewerRunning)
            {
                Logger.LogAction(Logger.LogLev.LogError, "MessageHandler.Send: no viewer running, {0} dropped", message["type"]);
                return;
            }
            viewer.StandardInput.WriteLine(message.ToString(Formatting.None));
            viewer.StandardInput.Flush();
        }

        /// <summary>
        /// Handles one line from the viewer: "view" keeps and draws the view cone, "measurement"
        /// draws the measured points and lines.
        /// </summary>
        public void HandleMessage(string line)
        {
            try
            {
                var message = JObject.Parse(line);
                switch ((string)message["type"])
                {
                    case "view":
                        ConeState.LastConeAction = line;
                        ConeState.DrawCone = DrawCone;
                        if (ConeState.RecordingsVisible)
                        {
                            DrawCone(line);
                        }
                        break;
                    case "measurement":
                        DrawMeasurement(message["geojson"].ToString(Formatting.None));
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "MessageHandler.HandleMessage: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the viewer, first by closing its input, and clears the cone state.
        /// </summary>
        public void Dispose()
        {
            Application.Idle -= HandleReceived;
            try
            {
                if (IsViewerRunning)
                {
                    viewer.StandardInput.Close();
                    if (!viewer.WaitForExit(2000))
                    {
                        viewer.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "MessageHandler.Dispose: " + ex.Message);
            }
            viewer?.Dispose();
            viewer = null;
            ConeState.Reset();
        }

        private void HandleReceived(object sender, EventArgs e)
        {
            while (received.TryDequeue(out string line))
            {
                HandleMessage(line);
            }
        }

        /// <summary>
        /// Puts the "Cone" block at the recording position, turned to the yaw (degrees clockwise
        /// from north), in place of the last one.
        /// </summary>
        private void DrawCone(string line)
        {
            var view = JObject.Parse(line);
            var position = new Point3d((double)view["x"], (double)view["y"], (double)view["z"]);
            double yaw = (double)view["yaw"];

            ConeBlock.EraseBlockReferences(ConeBlockName, false);
            Draw((database, transaction, modelSpace) =>
            {
                ConeBlock.CreateBlockWithHatch(database, transaction, ConeBlockName, LayerName, 0);
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                // The block opens along +Y, so a clockwise yaw is a negative rotation.
                return new Entity[] { new BlockReference(position, blockTable[ConeBlockName]) { Rotation = -yaw * Math.PI / 180 } };
            });
        }

        /// <summary>
        /// Draws a point measurement as points and a line measurement as polylines, in place of
        /// what the same measurements drew before.
        /// </summary>
        private void DrawMeasurement(string geojson)
        {
            var generic = JsonConvert.DeserializeObject<MeasurementGenericClass>(geojson);
            string type = generic?.features?.FirstOrDefault()?.geometry?.type;
            var owners = new List<string>();
            var drawn = Draw((database, transaction, modelSpace) =>
            {
                var entities = new List<Entity>();
                void Replace(string id)
                {
                    if (id != null && measured.Remove(id, out var old))
                    {
                        foreach (var objectId in old.Where(o => !o.IsErased))
                        {
                            transaction.GetObject(objectId, OpenMode.ForWrite).Erase();
                        }
                    }
                }
                void Add(string id, Entity entity)
                {
                    owners.Add(id);
                    entities.Add(entity);
                }
                if (type == "Point")
                {
                    foreach (var feature in JsonConvert.DeserializeObject<MeasurementPointClass>(geojson).features)
                    {
                        Replace(feature.properties?.id);
                        var coordinates = feature.geometry?.coordinates;
                        if (feature.geometry?.type == "Point" && coordinates != null && coordinates.Count >= 2)
                        {
                            Add(feature.properties?.id, new DBPoint(ToPoint(coordinates)));
                        }
                    }
                }
                else if (type == "LineString")
                {
                    foreach (var feature in JsonConvert.DeserializeObject<MeasurementLineClass>(geojson).features)
                    {
                        Replace(feature.properties?.id);
                        var polyline = new Polyline();
                        foreach (var coordinate in feature.geometry?.coordinates ?? new List<List<object>>())
                        {
                            var point = ToPoint(coordinate);
                            polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(point.X, point.Y), 0, 0, 0);
                        }
                        if (polyline.NumberOfVertices >= 2)
                        {
                            Add(feature.properties?.id, polyline);
                        }
                    }
                }
                return entities;
            });
            foreach (var group in drawn.Select((objectId, i) => (Owner: owners[i], objectId)).Where(d => d.Owner != null).GroupBy(d => d.Owner))
            {
                measured[group.Key] = group.Select(d => d.objectId).ToArray();
            }
        }

        private static Point3d ToPoint(List<object> coordinate)
        {
            double Value(int i) => coordinate.Count > i ? Convert.ToDouble(coordinate[i], CultureInfo.InvariantCulture) : 0;
            return new Point3d(Value(0), Value(1), Value(2));
        }

        /// <summary>
        /// Appends the entities that create makes to model space, on the recordings' layer, in one
        /// transaction of the active drawing, and gives their ids in that order.
        /// </summary>
        private static List<ObjectId> Draw(Func<Database, Transaction, BlockTableRecord, IEnumerable<Entity>> create)
        {
            var ids = new List<ObjectId>();
            var document = Application.DocumentManager.MdiActiveDocument;
            var database = document.Database;
            using (document.LockDocument())
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                LayerManager.CreateLayer(database, transaction, LayerName, Color.FromColorIndex(ColorMethod.ByAci, 7));
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (var entity in create(database, transaction, modelSpace).ToList())
                {
                    entity.Layer = LayerName;
                    ids.Add(modelSpace.AppendEntity(entity));
                    transaction.AddNewlyCreatedDBObject(entity, true);
                }
                transaction.Commit();
            }
            return ids;
        }
    }
}
