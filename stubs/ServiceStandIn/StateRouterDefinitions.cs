// Stands in for the workflow State Router's definition endpoints (ALRATEC_STATE_ROUTER_API_BASE_URL =
// http://127.0.0.1:8086/state-router/), on the same MariaDB tables the transition endpoint of Program.cs reads
// (workflow_configurations, workflow_configuration_discriminators, workflow_states, workflow_transitions,
// workflow_transition_actor_rules, workflow_transition_notifications; a transition's display fields kept as its request
// JSON in workflow_transitions.definition):
//   - CREATE_WORKFLOW / UPDATE_WORKFLOW / DELETE_WORKFLOW = organisations/{org}/modules/{module}/workflows (POST, PUT,
//     DELETE): a module's workflow for one set of discriminators (e.g. CategoryTypeId), its states named by the
//     transitions (from, to, intermediate, rejected), its transitions with actor rules and notifications,
//   - GET_WORKFLOW_DEFINITION = .../workflows/definition (POST, body: the dimensions): the definition back,
//   - GET_STARTABLE_WORKFLOW_STATES = .../workflows/startable-states (POST): the states a start transition (one from no
//     state) leads to that the user may take, by the actor rules (roles, the user, "Creator"),
//   - GET_AVAILABLE_WORKFLOW_ENTITY_TRANSITIONS = .../workflows/available-transitions (POST): the transitions from the
//     record's current state that the user may take (roles, the user, dynamic and static actors named in the request),
//   - GET_STATIC_ACTOR_KEYS = static-actors (GET): "Creator" and the static actor keys the workflows use,
//   - GET_STATIC_ACTOR_NOTIFICATION_TARGETS = .../workflows/static-actor-notification-targets (POST): the static actor
//     keys of the approval rules in the module's workflow.
// Answers in the router's envelope { Status (0 success, 1 fail), Message, Data, Errors }.
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public static class StateRouterDefinitions
    {
        const string Creator = "Creator";

        public static bool Handles(string lower)
        {
            return lower.TrimEnd('/') == "/state-router/static-actors"
                || (lower.StartsWith("/state-router/organisations/") && lower.Split('/').Length >= 7 && lower.Split('/')[6] == "workflows");
        }

        public static int Route(string method, string lower, string body, string connectionString, out object json)
        {
            var parts = lower.TrimEnd('/').Split('/');
            var request = string.IsNullOrWhiteSpace(body) ? new JObject() : JToken.Parse(body) as JObject ?? new JObject();
            using (var conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                if (parts.Length == 3 && method == "GET")
                    return StaticActorKeys(conn, out json);
                int orgId = int.Parse(parts[3]), moduleId = int.Parse(parts[5]);
                string action = parts.Length > 7 ? parts[7] : "";
                if (action == "" && (method == "POST" || method == "PUT"))
                    return Save(conn, orgId, moduleId, request, method == "PUT", out json);
                if (action == "" && method == "DELETE")
                    return Delete(conn, orgId, moduleId, request, out json);
                if (action == "definition" && method == "POST")
                    return Definition(conn, orgId, moduleId, request, out json);
                if (action == "startable-states" && method == "POST")
                    return StartableStates(conn, orgId, moduleId, request, out json);
                if (action == "available-transitions" && method == "POST")
                    return AvailableTransitions(conn, orgId, moduleId, request, out json);
                if (action == "static-actor-notification-targets" && method == "POST")
                    return StaticActorNotificationTargets(conn, orgId, moduleId, request, out json);
            }
            json = new JObject { ["Status"] = 1, ["Message"] = "Not found" };
            return 404;
        }

        static JToken Field(JToken o, string name)
        {
            return (o as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        static string Text(JToken o, string name)
        {
            var value = Field(o, name);
            return value == null || value.Type == JTokenType.Null || string.IsNullOrWhiteSpace((string)value) ? null : ((string)value).Trim();
        }

        // An enum member sent as its number or its name.
        static int Enum(JToken o, string name, string[] names, int fallback)
        {
            var value = Field(o, name);
            if (value == null || value.Type == JTokenType.Null) return fallback;
            if (value.Type == JTokenType.Integer) return value.Value<int>();
            int index = Array.FindIndex(names, n => n.Equals((string)value, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? fallback : index + 1;
        }

        static readonly string[] ActorTypes = { "Role", "User", "DynamicActor", "StaticActor" };

        // The dimensions of a request (each a value or a list of values), as key -> values.
        static Dictionary<string, List<string>> Dimensions(JToken token)
        {
            var dimensions = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in (token as JObject ?? new JObject()).Properties())
            {
                var values = property.Value is JArray array ? array.Select(v => (string)v).ToList() : new List<string> { (string)property.Value };
                values = values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
                if (values.Count > 0) dimensions[property.Name] = values;
            }
            return dimensions;
        }

        // The module's active workflows with their discriminators.
        static List<KeyValuePair<int, List<KeyValuePair<string, string>>>> Configurations(MySqlConnection conn, int orgId, int moduleId)
        {
            var configurations = new List<KeyValuePair<int, List<KeyValuePair<string, string>>>>();
            using (var cmd = new MySqlCommand(@"SELECT c.id, d.dimension_key, d.dimension_value FROM workflow_configurations c
                    LEFT JOIN workflow_configuration_discriminators d ON d.configuration_id = c.id AND d.status = 1
                    WHERE c.organisation_id = @orgId AND c.module_id = @moduleId AND c.status = 1 ORDER BY c.id", conn))
            {
                cmd.Parameters.AddWithValue("@orgId", orgId);
                cmd.Parameters.AddWithValue("@moduleId", moduleId);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        int id = reader.GetInt32(0);
                        if (!configurations.Any(c => c.Key == id))
                            configurations.Add(new KeyValuePair<int, List<KeyValuePair<string, string>>>(id, new List<KeyValuePair<string, string>>()));
                        if (!reader.IsDBNull(1))
                            configurations.First(c => c.Key == id).Value.Add(new KeyValuePair<string, string>(reader.GetString(1), reader.GetInt32(2).ToString()));
                    }
            }
            return configurations;
        }

        // The workflow whose discriminators are exactly the given ones (for saving and deleting a definition).
        static int? ExactConfiguration(MySqlConnection conn, int orgId, int moduleId, Dictionary<string, List<string>> dimensions)
        {
            return Configurations(conn, orgId, moduleId).Where(c => c.Value.Count == dimensions.Sum(d => d.Value.Count)
                    && c.Value.All(d => dimensions.TryGetValue(d.Key, out var values) && values.Contains(d.Value)))
                .Select(c => (int?)c.Key).FirstOrDefault();
        }

        // The workflow that applies to a record of the given dimensions: one whose discriminators all match, else the one
        // without discriminators (as the transition endpoint chooses).
        static int? MatchingConfiguration(MySqlConnection conn, int orgId, int moduleId, Dictionary<string, List<string>> dimensions)
        {
            var configurations = Configurations(conn, orgId, moduleId);
            foreach (var configuration in configurations.Where(c => c.Value.Count > 0))
                if (configuration.Value.GroupBy(d => d.Key).All(g => dimensions.TryGetValue(g.Key, out var values) && g.Any(d => values.Contains(d.Value))))
                    return configuration.Key;
            return configurations.Where(c => c.Value.Count == 0).Select(c => (int?)c.Key).FirstOrDefault();
        }

        static int Fail(int status, string message, string field, out object json)
        {
            var answer = new JObject { ["Status"] = 1, ["Message"] = message };
            if (field != null) answer["Errors"] = new JObject { [field] = new JArray(message) };
            json = answer;
            return status;
        }

        // Creates (POST) or replaces (PUT) the module's workflow for the request's discriminators.
        static int Save(MySqlConnection conn, int orgId, int moduleId, JObject request, bool update, out object json)
        {
            var discriminators = Dimensions(Field(request, "Discriminators"));
            foreach (var d in discriminators)
                if (d.Value.Count > 1 || !int.TryParse(d.Value[0], out _))
                    return Fail(400, "Discriminator '" + d.Key + "' takes one whole number.", "Discriminators", out json);
            var transitions = (Field(request, "Transitions") as JArray ?? new JArray()).OfType<JObject>().ToList();
            if (transitions.Count == 0)
                return Fail(400, "A workflow needs at least one transition.", "Transitions", out json);
            foreach (var t in transitions)
                if (Text(t, "ToStateName") == null || Text(t, "TriggerName") == null)
                    return Fail(400, "Every transition needs ToStateName and TriggerName.", "Transitions", out json);
            if (!transitions.Any(t => Text(t, "FromStateName") == null))
                return Fail(400, "A workflow needs a start transition (one without FromStateName).", "Transitions", out json);

            int? existing = ExactConfiguration(conn, orgId, moduleId, discriminators);
            if (update && existing == null)
                return Fail(404, "No workflow found for the given module", null, out json);
            if (!update && existing != null)
                return Fail(400, "A workflow already exists for the given module and discriminators.", "Discriminators", out json);

            // The states: those listed (when they carry a name) and every state the transitions name.
            var stateNames = new List<string>();
            Action<string> addState = name => { if (name != null && !stateNames.Contains(name, StringComparer.OrdinalIgnoreCase)) stateNames.Add(name); };
            foreach (var s in (Field(request, "States") as JArray ?? new JArray()).OfType<JObject>())
                addState(Text(s, "StateName") ?? Text(s, "Name"));
            foreach (var t in transitions)
            {
                addState(Text(t, "FromStateName"));
                addState(Text(t, "ToStateName"));
                addState(Text(Field(t, "ApprovalPolicy"), "IntermediateStateName"));
                addState(Text(Field(t, "ApprovalPolicy"), "RejectedStateName"));
            }

            using (var tx = conn.BeginTransaction())
            {
                Func<string, MySqlCommand> command = sql => new MySqlCommand(sql, conn, tx);
                int configurationId;
                if (existing != null)
                {
                    configurationId = existing.Value;
                    var clear = command(@"UPDATE workflow_transition_actor_rules SET status = 0 WHERE transition_id IN (SELECT id FROM workflow_transitions WHERE configuration_id = @id);
                        UPDATE workflow_transition_notifications SET status = 0 WHERE transition_id IN (SELECT id FROM workflow_transitions WHERE configuration_id = @id);
                        UPDATE workflow_transitions SET status = 0 WHERE configuration_id = @id;
                        UPDATE workflow_states SET status = 0 WHERE configuration_id = @id;");
                    clear.Parameters.AddWithValue("@id", configurationId);
                    clear.ExecuteNonQuery();
                }
                else
                {
                    var insert = command("INSERT INTO workflow_configurations (organisation_id, module_id, status) VALUES (@orgId, @moduleId, 1); SELECT LAST_INSERT_ID();");
                    insert.Parameters.AddWithValue("@orgId", orgId);
                    insert.Parameters.AddWithValue("@moduleId", moduleId);
                    configurationId = Convert.ToInt32(insert.ExecuteScalar());
                    foreach (var d in discriminators)
                    {
                        var discriminator = command("INSERT INTO workflow_configuration_discriminators (configuration_id, dimension_key, dimension_value, status) VALUES (@id, @key, @value, 1)");
                        discriminator.Parameters.AddWithValue("@id", configurationId);
                        discriminator.Parameters.AddWithValue("@key", d.Key);
                        discriminator.Parameters.AddWithValue("@value", int.Parse(d.Value[0]));
                        discriminator.ExecuteNonQuery();
                    }
                }

                // A state keeps the state type of its name in the module (workflow_state_types), when there is one.
                var stateIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in stateNames)
                {
                    var state = command(@"INSERT INTO workflow_states (configuration_id, state_name, type_id, status)
                        VALUES (@id, @name, (SELECT MIN(id) FROM workflow_state_types WHERE organisation_id = @orgId AND module_id = @moduleId AND status = 1 AND name = @name), 1);
                        SELECT LAST_INSERT_ID();");
                    state.Parameters.AddWithValue("@id", configurationId);
                    state.Parameters.AddWithValue("@name", name);
                    state.Parameters.AddWithValue("@orgId", orgId);
                    state.Parameters.AddWithValue("@moduleId", moduleId);
                    stateIds[name] = Convert.ToInt32(state.ExecuteScalar());
                }
                Func<string, object> stateId = name => name == null ? (object)DBNull.Value : stateIds[name];

                foreach (var t in transitions)
                {
                    var policy = Field(t, "ApprovalPolicy") as JObject;
                    var insert = command(@"INSERT INTO workflow_transitions (configuration_id, from_state_id, to_state_id, intermediate_state_id, `trigger`,
                            approval_mode, require_all_actors_to_act, definition, status)
                        VALUES (@id, @from, @to, @intermediate, @trigger, @mode, @all, @definition, 1); SELECT LAST_INSERT_ID();");
                    insert.Parameters.AddWithValue("@id", configurationId);
                    insert.Parameters.AddWithValue("@from", stateId(Text(t, "FromStateName")));
                    insert.Parameters.AddWithValue("@to", stateId(Text(t, "ToStateName")));
                    insert.Parameters.AddWithValue("@intermediate", stateId(Text(policy, "IntermediateStateName")));
                    insert.Parameters.AddWithValue("@trigger", Text(t, "TriggerName"));
                    insert.Parameters.AddWithValue("@mode", policy == null ? 0 : Enum(policy, "ApprovalMode", new[] { "Parallel", "Sequential" }, 1));
                    insert.Parameters.AddWithValue("@all", Field(policy, "RequireAllActorsToAct")?.Value<bool?>() ?? false);
                    insert.Parameters.AddWithValue("@definition", t.ToString(Newtonsoft.Json.Formatting.None));
                    int transitionId = Convert.ToInt32(insert.ExecuteScalar());

                    foreach (var rule in (Field(t, "ActorRules") as JArray ?? new JArray()).OfType<JObject>())
                    {
                        var ruleInsert = command(@"INSERT INTO workflow_transition_actor_rules (transition_id, actor_type, role_id, user_id, dynamic_actor_key, static_actor_key, stage_order, status)
                            VALUES (@transitionId, @type, @roleId, @userId, @dynamicKey, @staticKey, @stage, 1)");
                        ruleInsert.Parameters.AddWithValue("@transitionId", transitionId);
                        ruleInsert.Parameters.AddWithValue("@type", Enum(rule, "ActorType", ActorTypes, 1));
                        ruleInsert.Parameters.AddWithValue("@roleId", (object)Field(rule, "RoleId")?.Value<int?>() ?? DBNull.Value);
                        ruleInsert.Parameters.AddWithValue("@userId", (object)Field(rule, "UserId")?.Value<int?>() ?? DBNull.Value);
                        ruleInsert.Parameters.AddWithValue("@dynamicKey", (object)Text(rule, "DynamicActorKey") ?? DBNull.Value);
                        ruleInsert.Parameters.AddWithValue("@staticKey", (object)Text(rule, "StaticActorKey") ?? DBNull.Value);
                        ruleInsert.Parameters.AddWithValue("@stage", Field(rule, "StageOrder")?.Value<int?>() ?? 1);
                        ruleInsert.ExecuteNonQuery();
                    }
                    foreach (var notification in (Field(t, "Notifications") as JArray ?? new JArray()).OfType<JObject>())
                    {
                        var notificationInsert = command(@"INSERT INTO workflow_transition_notifications (transition_id, target_type, notify_role_id, notify_user_id,
                                dynamic_actor_key, static_actor_key, notification_channel, template_id, scope, recipient_scope_policy, status)
                            VALUES (@transitionId, @type, @roleId, @userId, @dynamicKey, @staticKey, @channel, @templateId, @scope, @policy, 1)");
                        var scope = Field(notification, "Scope");
                        var recipientPolicy = Field(notification, "RecipientScopePolicy");
                        notificationInsert.Parameters.AddWithValue("@transitionId", transitionId);
                        notificationInsert.Parameters.AddWithValue("@type", Enum(notification, "TargetType", ActorTypes, 1));
                        notificationInsert.Parameters.AddWithValue("@roleId", (object)Field(notification, "NotifyRoleId")?.Value<int?>() ?? DBNull.Value);
                        notificationInsert.Parameters.AddWithValue("@userId", (object)Field(notification, "NotifyUserId")?.Value<int?>() ?? DBNull.Value);
                        notificationInsert.Parameters.AddWithValue("@dynamicKey", (object)Text(notification, "DynamicActorKey") ?? DBNull.Value);
                        notificationInsert.Parameters.AddWithValue("@staticKey", (object)Text(notification, "StaticActorKey") ?? DBNull.Value);
                        notificationInsert.Parameters.AddWithValue("@channel", (object)Text(notification, "NotificationChannel") ?? DBNull.Value);
                        notificationInsert.Parameters.AddWithValue("@templateId", Field(notification, "TemplateId")?.Value<int?>() ?? 0);
                        notificationInsert.Parameters.AddWithValue("@scope", scope == null || scope.Type == JTokenType.Null ? (object)DBNull.Value
                            : Enum(notification, "Scope", new[] { "Intermediate", "Approval", "Rejection" }, 0));
                        notificationInsert.Parameters.AddWithValue("@policy", recipientPolicy == null || recipientPolicy.Type == JTokenType.Null ? (object)DBNull.Value
                            : recipientPolicy.ToString(Newtonsoft.Json.Formatting.None));
                        notificationInsert.ExecuteNonQuery();
                    }
                }
                tx.Commit();

                json = new JObject
                {
                    ["Status"] = 0,
                    ["Message"] = update ? "Workflow updated." : "Workflow created.",
                    ["Data"] = new JObject { ["OrganisationId"] = orgId, ["ModuleId"] = moduleId, ["TotalStates"] = stateNames.Count, ["TotalTransitions"] = transitions.Count }
                };
                return 200;
            }
        }

        // Deletes the module's workflow for the given discriminators (the body is the dimensions).
        static int Delete(MySqlConnection conn, int orgId, int moduleId, JObject request, out object json)
        {
            int? configurationId = ExactConfiguration(conn, orgId, moduleId, Dimensions(request));
            if (configurationId == null)
                return Fail(404, "No workflow found for the given module", null, out json);
            using (var cmd = new MySqlCommand(@"UPDATE workflow_configurations SET status = 0 WHERE id = @id;
                    UPDATE workflow_configuration_discriminators SET status = 0 WHERE configuration_id = @id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", configurationId.Value);
                cmd.ExecuteNonQuery();
            }
            json = new JObject { ["Status"] = 0, ["Message"] = "Workflow deleted.", ["Data"] = true };
            return 200;
        }

        class Transition
        {
            public int Id;
            public string From, To, Trigger;
            public int? ToTypeId;
            public JObject Definition;
            public List<JObject> Rules = new List<JObject>();
            public JArray Notifications = new JArray();
        }

        // The active transitions of a workflow, with their actor rules and notifications.
        static List<Transition> Transitions(MySqlConnection conn, int configurationId)
        {
            var transitions = new List<Transition>();
            using (var cmd = new MySqlCommand(@"SELECT t.id, f.state_name, s.state_name, t.`trigger`, s.type_id, t.definition FROM workflow_transitions t
                    JOIN workflow_states s ON s.id = t.to_state_id LEFT JOIN workflow_states f ON f.id = t.from_state_id
                    WHERE t.configuration_id = @id AND t.status = 1 ORDER BY t.id", conn))
            {
                cmd.Parameters.AddWithValue("@id", configurationId);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        transitions.Add(new Transition
                        {
                            Id = reader.GetInt32(0),
                            From = reader.IsDBNull(1) ? null : reader.GetString(1),
                            To = reader.GetString(2),
                            Trigger = reader.GetString(3),
                            ToTypeId = reader.IsDBNull(4) ? null : (int?)reader.GetInt32(4),
                            Definition = reader.IsDBNull(5) ? new JObject() : JObject.Parse(reader.GetString(5))
                        });
            }
            foreach (var t in transitions)
            {
                using (var cmd = new MySqlCommand(@"SELECT id, actor_type, role_id, user_id, dynamic_actor_key, static_actor_key, stage_order
                        FROM workflow_transition_actor_rules WHERE transition_id = @id AND status = 1 ORDER BY stage_order, id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", t.Id);
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            t.Rules.Add(new JObject
                            {
                                ["Id"] = reader.GetInt32(0),
                                ["ActorType"] = reader.GetInt32(1),
                                ["RoleId"] = reader.IsDBNull(2) ? null : (int?)reader.GetInt32(2),
                                ["UserId"] = reader.IsDBNull(3) ? null : (int?)reader.GetInt32(3),
                                ["DynamicActorKey"] = reader.IsDBNull(4) ? null : reader.GetString(4),
                                ["StaticActorKey"] = reader.IsDBNull(5) ? null : reader.GetString(5),
                                ["StageOrder"] = reader.IsDBNull(6) ? 1 : reader.GetInt32(6)
                            });
                }
                using (var cmd = new MySqlCommand(@"SELECT target_type, notify_role_id, notify_user_id, dynamic_actor_key, static_actor_key,
                        notification_channel, template_id, scope, recipient_scope_policy FROM workflow_transition_notifications
                        WHERE transition_id = @id AND status = 1 ORDER BY id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", t.Id);
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            t.Notifications.Add(new JObject
                            {
                                ["TargetType"] = reader.GetInt32(0),
                                ["NotifyRoleId"] = reader.IsDBNull(1) ? null : (int?)reader.GetInt32(1),
                                ["NotifyUserId"] = reader.IsDBNull(2) ? null : (int?)reader.GetInt32(2),
                                ["DynamicActorKey"] = reader.IsDBNull(3) ? null : reader.GetString(3),
                                ["StaticActorKey"] = reader.IsDBNull(4) ? null : reader.GetString(4),
                                ["NotificationChannel"] = reader.IsDBNull(5) ? null : reader.GetString(5),
                                ["TemplateId"] = reader.GetInt32(6),
                                ["Scope"] = reader.IsDBNull(7) ? null : (int?)reader.GetInt32(7),
                                ["RecipientScopePolicy"] = reader.IsDBNull(8) ? null : JToken.Parse(reader.GetString(8))
                            });
                }
            }
            return transitions;
        }

        // Whether the user may take a transition: anyone where it has no actor rules, else a rule naming one of the user's
        // roles, the user, or an actor key (dynamic or static) the request resolves to the user.
        static bool MayTake(Transition t, int userId, List<int> roles, JToken actorContext, JToken staticActors)
        {
            if (t.Rules.Count == 0) return true;
            Func<JToken, string, bool> names = (actors, key) => key != null && (Field(actors, key) as JArray)?.Any(v => v.Type == JTokenType.Integer && v.Value<int>() == userId) == true;
            return t.Rules.Any(r =>
                ((int)r["ActorType"] == 1 && r["RoleId"].Type != JTokenType.Null && roles.Contains((int)r["RoleId"]))
                || ((int)r["ActorType"] == 2 && r["UserId"].Type != JTokenType.Null && (int)r["UserId"] == userId)
                || ((int)r["ActorType"] == 3 && names(actorContext, (string)r["DynamicActorKey"]))
                || ((int)r["ActorType"] == 4 && names(staticActors, (string)r["StaticActorKey"])));
        }

        static List<int> Ints(JToken token)
        {
            return (token as JArray ?? new JArray()).Where(v => v.Type == JTokenType.Integer).Select(v => v.Value<int>()).ToList();
        }

        static int Definition(MySqlConnection conn, int orgId, int moduleId, JObject request, out object json)
        {
            var dimensions = Dimensions(request);
            int? configurationId = MatchingConfiguration(conn, orgId, moduleId, dimensions);
            if (configurationId == null)
                return Fail(404, "No workflow found for the given module", null, out json);
            var states = new JArray();
            using (var cmd = new MySqlCommand("SELECT id, state_name, type_id FROM workflow_states WHERE configuration_id = @id AND status = 1 ORDER BY id", conn))
            {
                cmd.Parameters.AddWithValue("@id", configurationId.Value);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        states.Add(new JObject { ["Id"] = reader.GetInt32(0), ["StateName"] = reader.GetString(1), ["TypeId"] = reader.IsDBNull(2) ? null : (int?)reader.GetInt32(2) });
            }
            var transitions = new JArray();
            foreach (var t in Transitions(conn, configurationId.Value))
            {
                var policy = Field(t.Definition, "ApprovalPolicy");
                transitions.Add(new JObject
                {
                    ["Id"] = t.Id,
                    ["FromState"] = t.From,
                    ["ToState"] = t.To,
                    ["Trigger"] = t.Trigger,
                    ["TriggerDisplayName"] = Text(t.Definition, "TriggerDisplayName"),
                    ["RejectTrigger"] = Text(t.Definition, "RejectTriggerName"),
                    ["RejectTriggerDisplayName"] = Text(t.Definition, "RejectTriggerDisplayName"),
                    ["RequiresComment"] = Field(t.Definition, "RequiresComment")?.Value<bool?>() ?? false,
                    ["EnforceGeoFence"] = Field(t.Definition, "EnforceGeoFence")?.Value<bool?>() ?? false,
                    ["RequireCommentAttachments"] = Field(t.Definition, "RequireCommentAttachments")?.Value<bool?>() ?? false,
                    ["NextScreenName"] = Text(t.Definition, "NextScreenName"),
                    ["NextScreenRoute"] = Text(t.Definition, "NextScreenRoute"),
                    ["TransitionType"] = Enum(t.Definition, "TransitionType", new[] { "Atomic", "Composite" }, 1),
                    ["Status"] = 1,
                    ["ActorRules"] = new JArray(t.Rules),
                    ["Notifications"] = t.Notifications,
                    ["ApprovalPolicy"] = policy == null || policy.Type == JTokenType.Null ? null : policy.DeepClone()
                });
            }
            var discriminators = new JObject();
            foreach (var c in Configurations(conn, orgId, moduleId).Where(c => c.Key == configurationId.Value))
                foreach (var d in c.Value)
                    discriminators[d.Key] = d.Value;
            json = new JObject { ["Status"] = 0, ["Data"] = new JObject { ["Dimensions"] = discriminators, ["States"] = states, ["Transitions"] = transitions } };
            return 200;
        }

        // The states a start transition leads to, for a user who may take it (the starting user is the "Creator").
        static int StartableStates(MySqlConnection conn, int orgId, int moduleId, JObject request, out object json)
        {
            int? configurationId = MatchingConfiguration(conn, orgId, moduleId, Dimensions(Field(request, "Dimensions")));
            if (configurationId == null)
                return Fail(404, "No workflow found for the given module", null, out json);
            int userId = Field(request, "UserId")?.Value<int?>() ?? 0;
            var staticActors = new JObject { [Creator] = new JArray(userId) };
            var states = new JArray();
            foreach (var t in Transitions(conn, configurationId.Value).Where(t => t.From == null && MayTake(t, userId, Ints(Field(request, "UserRoles")), null, staticActors)))
                states.Add(new JObject
                {
                    ["Id"] = t.Id,
                    ["OrganisationId"] = orgId,
                    ["ModuleId"] = moduleId,
                    ["TypeId"] = t.ToTypeId,
                    ["StateName"] = t.To,
                    ["DisplayName"] = t.To,
                    ["StateOrder"] = states.Count + 1,
                    ["UiScreen"] = Text(t.Definition, "NextScreenName"),
                    ["Status"] = 1,
                    ["StartTrigger"] = t.Trigger,
                    ["StartTriggerDisplayName"] = Text(t.Definition, "TriggerDisplayName") ?? t.Trigger,
                    ["EnforceGeoFence"] = Field(t.Definition, "EnforceGeoFence")?.Value<bool?>() ?? false
                });
            json = new JObject { ["Status"] = 0, ["Data"] = states };
            return 200;
        }

        // The transitions from the record's current state that the user may take.
        static int AvailableTransitions(MySqlConnection conn, int orgId, int moduleId, JObject request, out object json)
        {
            int? configurationId = MatchingConfiguration(conn, orgId, moduleId, Dimensions(Field(request, "Dimensions")));
            if (configurationId == null)
                return Fail(404, "No workflow found for the given module", null, out json);
            string current = Text(request, "CurrentEntityState");
            if (current == null)
                return Fail(400, "CurrentEntityState is required.", "CurrentEntityState", out json);
            var user = Field(request, "User");
            int userId = Field(user, "UserId")?.Value<int?>() ?? 0;
            var actions = new JArray();
            foreach (var t in Transitions(conn, configurationId.Value).Where(t => string.Equals(t.From, current, StringComparison.OrdinalIgnoreCase)
                    && MayTake(t, userId, Ints(Field(user, "Roles")), Field(request, "ActorContext"), Field(request, "StaticActors"))))
            {
                int type = Enum(t.Definition, "TransitionType", new[] { "Atomic", "Composite" }, 1);
                actions.Add(new JObject
                {
                    ["TransitionId"] = t.Id,
                    ["Trigger"] = t.Trigger,
                    ["TriggerDisplayName"] = Text(t.Definition, "TriggerDisplayName") ?? t.Trigger,
                    ["ToState"] = t.To,
                    ["ToStateDisplayName"] = t.To,
                    ["RequiresComment"] = Field(t.Definition, "RequiresComment")?.Value<bool?>() ?? false,
                    ["EnforceGeoFence"] = Field(t.Definition, "EnforceGeoFence")?.Value<bool?>() ?? false,
                    ["RequireCommentAttachments"] = Field(t.Definition, "RequireCommentAttachments")?.Value<bool?>() ?? false,
                    ["UiScreen"] = Text(t.Definition, "NextScreenName"),
                    ["TransitionType"] = type
                });
            }
            json = new JObject { ["Status"] = 0, ["Data"] = new JObject { ["AvailableActions"] = actions } };
            return 200;
        }

        // "Creator" and every static actor key the active workflows' rules and notifications use.
        static int StaticActorKeys(MySqlConnection conn, out object json)
        {
            var keys = new List<string> { Creator };
            using (var cmd = new MySqlCommand(@"SELECT static_actor_key FROM workflow_transition_actor_rules WHERE status = 1 AND static_actor_key IS NOT NULL
                    UNION SELECT static_actor_key FROM workflow_transition_notifications WHERE status = 1 AND static_actor_key IS NOT NULL", conn))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                    if (!keys.Contains(reader.GetString(0), StringComparer.OrdinalIgnoreCase))
                        keys.Add(reader.GetString(0));
            json = new JObject { ["Status"] = 0, ["Data"] = new JArray(keys) };
            return 200;
        }

        // The static actor keys of the approval rules in the module's workflow for the given dimensions.
        static int StaticActorNotificationTargets(MySqlConnection conn, int orgId, int moduleId, JObject request, out object json)
        {
            int? configurationId = MatchingConfiguration(conn, orgId, moduleId, Dimensions(request));
            if (configurationId == null)
                return Fail(404, "No workflow found for the given module", null, out json);
            var keys = Transitions(conn, configurationId.Value).SelectMany(t => t.Rules)
                .Where(r => (int)r["ActorType"] == 4 && r["StaticActorKey"].Type != JTokenType.Null)
                .Select(r => (string)r["StaticActorKey"]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            json = new JObject { ["Status"] = 0, ["Data"] = new JArray(keys) };
            return 200;
        }
    }
}
