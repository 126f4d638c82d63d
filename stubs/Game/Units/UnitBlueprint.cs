// Stand-in for the game's UnitBlueprint (Landfall.TABS; game not available here): the unit's stats and
// Spawn, which builds a unit hierarchy (handlers on the root, a torso body with jointed limbs made of
// primitives, a possess-camera point) on the public engine API.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public class UnitBlueprint : Object
    {
        public enum BodyLayout { Humanoid, Vehicle }

        public DatabaseEntity Entity = new DatabaseEntity();
        public BodyLayout layout;
        public float health = 100f;
        public float massMultiplier = 1f;
        public float sizeMultiplier = 1f;
        public float movementSpeedMultiplier = 1f;
        public float turnSpeed = 1f;
        public float attackDamage = 50f;
        public float attackRange = 1.3f;

        public UnitBlueprint(string unitName, BodyLayout bodyLayout)
        {
            name = unitName;
            Entity.Name = unitName;
            layout = bodyLayout;
        }

        struct Part
        {
            public string Name; public PrimitiveType Shape; public Vector3 Pos; public Vector3 Scale; public Vector3 Euler;
            public Part(string n, PrimitiveType s, Vector3 p, Vector3 sc, Vector3 euler = default(Vector3))
            { Name = n; Shape = s; Pos = p; Scale = sc; Euler = euler; }
        }

        static readonly Part[] Humanoid =
        {
            new Part("Hip", PrimitiveType.Cube, new Vector3(0f, -0.5f, 0f), new Vector3(0.45f, 0.2f, 0.3f)),
            new Part("Head", PrimitiveType.Sphere, new Vector3(0f, 0.58f, 0f), new Vector3(0.35f, 0.35f, 0.35f)),
            new Part("ArmLeft", PrimitiveType.Capsule, new Vector3(-0.42f, -0.02f, 0f), new Vector3(0.15f, 0.3f, 0.15f)),
            new Part("ArmRight", PrimitiveType.Capsule, new Vector3(0.42f, -0.02f, 0f), new Vector3(0.15f, 0.3f, 0.15f)),
            new Part("LegLeft", PrimitiveType.Capsule, new Vector3(-0.13f, -0.93f, 0f), new Vector3(0.18f, 0.32f, 0.18f)),
            new Part("LegRight", PrimitiveType.Capsule, new Vector3(0.13f, -0.93f, 0f), new Vector3(0.18f, 0.32f, 0.18f))
        };

        static readonly Part[] Vehicle =
        {
            new Part("Turret", PrimitiveType.Cube, new Vector3(0f, 0.65f, -0.2f), new Vector3(1.3f, 0.45f, 1.4f)),
            new Part("Barrel", PrimitiveType.Cylinder, new Vector3(0f, 0.68f, 1.3f), new Vector3(0.18f, 0.8f, 0.18f), new Vector3(90f, 0f, 0f)),
            new Part("TrackLeft", PrimitiveType.Cube, new Vector3(-1.3f, -0.45f, 0f), new Vector3(0.35f, 0.6f, 3.4f)),
            new Part("TrackRight", PrimitiveType.Cube, new Vector3(1.3f, -0.45f, 0f), new Vector3(0.35f, 0.6f, 3.4f))
        };

        static Material[] _teamMaterials = new Material[2];

        static Material TeamMaterial(Team team)
        {
            int i = team == Team.Red ? 0 : 1;
            if (_teamMaterials[i] == null)
            {
                _teamMaterials[i] = new Material(Shader.Find("Standard"));
                _teamMaterials[i].name = "Team" + team;
                _teamMaterials[i].color = team == Team.Red ? new Color(0.85f, 0.2f, 0.2f) : new Color(0.2f, 0.35f, 0.9f);
            }
            return _teamMaterials[i];
        }

        public GameObject Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit, float sizeMultiplier = 1f,
            bool isPreview = false, bool spawnFrozen = true, int variant = 0, Transform parent = null)
        {
            float s = Mathf.Max(0.05f, sizeMultiplier * this.sizeMultiplier);
            bool vehicle = layout == BodyLayout.Vehicle;
            float stand = (vehicle ? 0.75f : 1.25f) * s;
            Material mat = TeamMaterial(team);

            GameObject root = new GameObject(name);
            if (parent != null) root.transform.SetParent(parent, false);
            root.transform.position = position;
            root.transform.rotation = rotation;

            GameObject torsoGo = new GameObject(vehicle ? "Hull" : "Torso");
            torsoGo.transform.SetParent(root.transform, false);
            torsoGo.transform.localPosition = Vector3.up * stand;
            Rigidbody torso = torsoGo.AddComponent<Rigidbody>();
            torso.mass = 10f * massMultiplier * s * s;
            torso.angularDrag = 2f;
            if (vehicle) AddShape(torsoGo.transform, PrimitiveType.Cube, Vector3.zero, new Vector3(2.2f, 0.8f, 3.2f) * s, Vector3.zero, mat);
            else AddShape(torsoGo.transform, PrimitiveType.Capsule, Vector3.zero, new Vector3(0.5f, 0.35f, 0.5f) * s, Vector3.zero, mat);

            List<Rigidbody> rigs = new List<Rigidbody> { torso };
            Transform head = torsoGo.transform;
            foreach (Part p in vehicle ? Vehicle : Humanoid)
            {
                GameObject go = new GameObject(p.Name);
                go.transform.SetParent(torsoGo.transform, false);
                go.transform.localPosition = p.Pos * s;
                Rigidbody rb = go.AddComponent<Rigidbody>();
                rb.mass = 2f * massMultiplier * s * s;
                rb.isKinematic = true;
                // Free motion: the limb rides on the torso as its child while alive and falls loose at death.
                go.AddComponent<ConfigurableJoint>().connectedBody = torso;
                AddShape(go.transform, p.Shape, Vector3.zero, p.Scale * s, p.Euler, mat);
                rigs.Add(rb);
                if (p.Name == "Head" || p.Name == "Turret") head = go.transform;
            }

            GameObject camPoint = new GameObject("PossesionCamera");
            camPoint.transform.SetParent(head, false);
            camPoint.transform.localPosition = new Vector3(0f, 0.1f, 0.15f) * s;
            camPoint.AddComponent<PossesionCamera>();

            Transform forward = new GameObject("CharacterForward").transform;
            forward.SetParent(root.transform, false);
            forward.position = torso.position;
            Transform moveDir = new GameObject("GroundedMovementDirection").transform;
            moveDir.SetParent(root.transform, false);
            moveDir.position = torso.position;

            unit = root.AddComponent<Unit>();
            DataHandler data = root.AddComponent<DataHandler>();
            HealthHandler health = root.AddComponent<HealthHandler>();
            RigidbodyHolder holder = root.AddComponent<RigidbodyHolder>();
            MovementHandler movement = root.AddComponent<MovementHandler>();
            Balance balance = root.AddComponent<Balance>();
            root.AddComponent<Unity.Entities.GameObjectEntity>();
            if (spawnFrozen) root.AddComponent<SpawnFreezeBody>();

            unit.data = data;
            unit.unitBlueprint = this;
            unit.Team = team;
            data.unit = unit;
            data.team = team;
            data.mainRig = torso;
            data.healthHandler = health;
            data.allRigs = holder;
            data.characterForwardObject = forward;
            data.groundedMovementDirectionObject = moveDir;
            data.standHeight = stand;
            data.groundPosition = position;
            data.groundNormal = Vector3.up;
            data.isGrounded = true;
            health.data = data;
            health.health = this.health;
            holder.data = data;
            holder.SetRigs(rigs.ToArray());
            movement.data = data;
            movement.speed = 3.5f * movementSpeedMultiplier;
            movement.attackDamage = attackDamage;
            movement.attackRange = attackRange * s;
            balance.data = data;
            balance.turnSpeed = turnSpeed;
            if (!isPreview) UnitBatchDriver.Register(data);
            return root;
        }

        static void AddShape(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Vector3 euler, Material mat)
        {
            GameObject shape = GameObject.CreatePrimitive(type);
            shape.name = parent.name + "Shape";
            shape.transform.SetParent(parent, false);
            shape.transform.localPosition = pos;
            shape.transform.localRotation = Quaternion.Euler(euler);
            shape.transform.localScale = scale;
            MeshRenderer mr = shape.GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterial = mat;
        }
    }
}
