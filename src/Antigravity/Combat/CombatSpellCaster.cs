using Unity.Netcode;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Antigravity.Personnage;

namespace Antigravity.Combat
{
    /// <summary>
    /// Reads spell requests from the scene's SpellBarUI and runs them as instant, cast-time
    /// (incantation) or channelled spells. It tracks per-spell cooldowns, spends mana, and sends
    /// effects locally or over the network depending on whether this object is spawned.
    /// </summary>
    [RequireComponent(typeof(PlayerCubeController))]
    public class CombatSpellCaster : NetworkBehaviour
    {
        /// <summary>
        /// Maximum drift, in world units, from the position at cast start. Moving further cancels
        /// an incantation before its release, or a channel at any point.
        /// </summary>
        private const float MOVE_CANCEL_DISTANCE = 0.05f;
        /// <summary>
        /// Used both to space the ticks and to divide each effect's value. With castTime 3 s there
        /// is one tick every 0.6 s, each worth a fifth of the value.
        /// </summary>
        private const int CHANNEL_TICK_COUNT = 5;
        /// <summary>
        /// The channel animation flag drops this many seconds before the channel ends. If castTime
        /// is 0.5 s or less, it drops on the first frame.
        /// </summary>
        private const float CHANNEL_EXIT_LEAD_TIME = 0.5f;

        // _cooldownEndTime : sort.id -> Time.time absolu auquel il redevient lancable.
        // Instance-locale (pas un champ statique) pour rester indépendante entre co-joueurs.
        private readonly Dictionary<string, float> _cooldownEndTime = new Dictionary<string, float>();

        private SpellBarUI _spellBar;
        // Sélecteur de cible du joueur : seul moyen d'atteindre une unité qui n'est pas le
        // joueur lui-même (l'ennemi actif), résolu à l'exécution via GetComponent.
        private TargetSelector _selector;
        // Cibleur d'alliés : redirige LeftClick pendant l'incantation d'un sort factionIndex 1.
        //
        // Singleton, pas un Inspector : AllyTargetingController est créé en dehors du prefab
        // du joueur. Un lien Inspector casserait à chaque changement de scène.
        // Fallback auto-création si aucune instance n'existe.
        private AllyTargetingController _allyTargeting;

        // Pont vers le sous-arbre d'animation du joueur : y transite l'intention de cast
        // et le signal d'anticipation de fin de canal.
        private PlayerAnimatorBridge _animatorBridge;

        private Rigidbody _rb;
        private ICombatUnit _selfUnit;

        private Coroutine _castRoutine;
        private float _castElapsed;
        private float _castDuration;
        private ArenaSetup _arena;

        // Règle : le forçage d'orientation à l'entrée d'un canal utilise Quaternion.LookRotation
        // sur le vecteur joueur->cible, composante Y neutralisée pour rester dans le plan horizontal.

        // Événements locaux exposés aux indicateurs tiers pour l'incantation/la canalisation.
        public event System.Action<string, float> OnCastStarted; // (spellName, castTimeSeconds)
        public event System.Action OnCastEnded;

        /// <summary>Vrai pendant une incantation ou une phase de canalisation.</summary>
        public bool IsCasting => _castRoutine != null;

        /// <summary>Progression du cast courant en 0..1. 0 quand rien n'est en cours.</summary>
        public float CastProgress01 => _castDuration > 0f ? Mathf.Clamp01(_castElapsed / _castDuration) : 0f;

        /// <summary>
        /// Awake runs before OnEnable, so _spellBar is already resolved when OnEnable subscribes to
        /// it.
        /// </summary>
        private void Awake()
        {
            _selfUnit = GetComponent<ICombatUnit>();
            _rb = GetComponent<Rigidbody>();
            _animatorBridge = GetComponent<PlayerAnimatorBridge>();

            _spellBar = FindObjectOfType<SpellBarUI>();
            if (_spellBar == null)
                Debug.LogWarning("[CombatSpellCaster] Aucun SpellBarUI trouvé dans la scène.");

            _selector = GetComponent<TargetSelector>();
            if (_selector == null)
                Debug.LogWarning("[CombatSpellCaster] Aucun TargetSelector sur le joueur — aucune cible ennemie disponible pour les sorts.");

            _allyTargeting = AllyTargetingController.Instance;
            if (_allyTargeting == null)
            {
                // Creates a controller on a new scene object, so the ally path in TryCast is
                // available even when the scene provides no instance.
                var go = new GameObject("AllyTargeting");
                _allyTargeting = go.AddComponent<AllyTargetingController>();
            }
        }

        private void OnEnable()
        {
            if (_spellBar != null)
                _spellBar.OnSpellCastRequested += TryCast;
        }

        /// <summary>
        /// Unsubscribes from the same bar found in Awake, so a disabled caster no longer receives
        /// requests.
        /// </summary>
        private void OnDisable()
        {
            if (_spellBar != null)
                _spellBar.OnSpellCastRequested -= TryCast;
        }

        private void TryCast(SpellSaveData sort)
        {
            // Every caster in the scene subscribes to the one SpellBarUI, so each player's copy
            // gets the request. Only the owner acts. When the object is not spawned (solo play),
            // the guard lets the request through.
            if (IsSpawned && !IsOwner)
                return;
            if (sort == null || CharacterManager.Instance == null)
                return;

            // The busy check comes before the mana check, so a spell clicked during another cast
            // logs "ignored" and costs nothing.
            if (IsCasting)
            {
                Debug.Log($"[CombatSpellCaster] '{sort.nom}' ignoré — déjà en train de lancer un sort.");
                return;
            }

            if (CharacterManager.Instance.Mana < sort.manaCost)
            {
                Debug.Log($"[CombatSpellCaster] Mana insuffisant pour '{sort.nom}'.");
                return;
            }

            // A spell id missing from the dictionary has never been cast and counts as ready. A
            // cooldown of 0 makes it ready again on the next request.
            if (_cooldownEndTime.TryGetValue(sort.id, out float cooldownEnd) && Time.time < cooldownEnd)
            {
                Debug.Log($"[CombatSpellCaster] '{sort.nom}' encore en cooldown ({cooldownEnd - Time.time:F1}s).");
                return;
            }

            // Aiguillage cibleur d'alliés : seul le factionIndex 1 (alliés) passe
            // par le cibleur. Ennemi (2), Soi (0), Tous (3) gardent le chemin existant ci-dessous.
            if (sort.factionIndex == 1 && _allyTargeting != null)
            {
                _allyTargeting.BeginTargeting(unit => ApplyAllySpell(sort, unit));
                return;
            }

            // Mana is spent before targets are resolved, so a cast with no target still costs its
            // mana.
            CharacterManager.Instance.ModifyMana(-sort.manaCost);

            var cibles = ResolveCibles(sort);
            if (cibles.Count == 0)
            {
                // Aucune unité vivante du bon type dans la portée logique du sort : le joueur
                // a lancé dans le vide. Le mana est déjà dépensé ; aucun effet n'est appliqué
                // et aucun cooldown n'est consommé. Le camp ennemi vide n'est pas un cas normal
                // d'usage de l'arène : il peut indiquer une scène mal configurée (ArenaSetup
                // absent, ou aucun ennemi actif à la frame du cast).
                Debug.Log($"[CombatSpellCaster] '{sort.nom}' lancé dans le vide — mana perdu, pas de cooldown.");
                return;
            }

            // A castTime of 0 or less, or any other castType, falls through to the instant branch.
            if ((CastType)sort.castType == CastType.Incantation && sort.castTime > 0f)
            {
                _castRoutine = StartCoroutine(IncantationRoutine(sort, cibles));
            }
            else if ((CastType)sort.castType == CastType.Canalisation && sort.castTime > 0f)
            {
                _castRoutine = StartCoroutine(ChannelingRoutine(sort, cibles));
            }
            else
            {
                CombatEvents.RaiseSpellCast(_selfUnit, sort.nom);
                // 0 is passed as the cast time for an instant cast.
                _animatorBridge?.TriggerCastSpell(0f);
                DeliverEffects(sort.effets, cibles);
                _cooldownEndTime[sort.id] = Time.time + sort.cooldown;
            }
        }

        /// <summary>
        /// Cast-time spell: effects go out once, at the release point. The routine then keeps
        /// running until castTime has elapsed, so IsCasting stays true for the full duration.
        /// </summary>
        private IEnumerator IncantationRoutine(SpellSaveData sort, List<GameObject> cibles)
        {
            CombatEvents.RaiseSpellCast(_selfUnit, sort.nom);
            _animatorBridge?.TriggerCastSpell(sort.castTime);
            _castElapsed = 0f;
            _castDuration = sort.castTime;
            OnCastStarted?.Invoke(sort.nom, sort.castTime);

            // La fraction relâcher->impact vient du seul clip d'impact. Repli défensif 1.0
            // (relâcher en fin de cast) si le pont d'animation est absent.
            float releaseFraction = _animatorBridge != null ? _animatorBridge.castReleaseFraction : 1f;
            // With castTime 2 s and a release fraction of 0.6, effects and cooldown start at 1.2
            // s. Clamp01 keeps the release point inside the cast even if the fraction is out of
            // range.
            float releaseTime = _castDuration * Mathf.Clamp01(releaseFraction);

            // Filet de sécurité distinct du relâcher : tant que rien n'est appliqué, un
            // déplacement du joueur annule l'incantation en cours (mana déjà dépensé, aucun
            // cooldown).
            Vector3 startPos = transform.position;
            bool cancelled = false;
            bool effectApplied = false;

            while (_castElapsed < _castDuration)
            {
                // Movement after the release no longer cancels, because the effects have already
                // been applied.
                if (!effectApplied && Vector3.Distance(transform.position, startPos) > MOVE_CANCEL_DISTANCE)
                {
                    cancelled = true;
                    break;
                }

                _castElapsed += Time.deltaTime;

                // Relâcher : les effets partent AU MOMENT où le clip atteint l'image d'impact,
                // pas en fin pleine de castTime. Le cooldown démarre aussi à cet instant.
                if (!effectApplied && _castElapsed >= releaseTime)
                {
                    effectApplied = true;
                    DeliverEffects(sort.effets, cibles);
                    _cooldownEndTime[sort.id] = Time.time + sort.cooldown;
                }

                yield return null;
            }

            // Cleared before OnCastEnded, so listeners already see IsCasting as false.
            _castRoutine = null;
            OnCastEnded?.Invoke();

            if (cancelled)
                Debug.Log($"[CombatSpellCaster] Incantation de '{sort.nom}' annulée (déplacement, avant le relâcher) — mana perdu, pas de cooldown.");
        }

        /// <summary>
        /// Channelled spell: five evenly spaced ticks, each carrying a fifth of every effect value.
        /// Cooldown starts only after a full channel. An interrupted channel keeps the ticks
        /// already applied, and its mana is not returned.
        /// </summary>
        private IEnumerator ChannelingRoutine(SpellSaveData sort, List<GameObject> cibles)
        {
            CombatEvents.RaiseSpellCast(_selfUnit, sort.nom);

            // Forçage d'orientation unique, à l'ENTRÉE du canal, vers la cible initiale.
            // Cible absente ou soi-même : l'orientation courante est conservée.
            FaceTargetIfNeeded(cibles);

            // IsChanneling passé en true dès l'entrée du canal ; il repasse à false
            // CHANNEL_EXIT_LEAD_TIME avant la fin, ou à l'interruption.
            if (_animatorBridge != null)
                _animatorBridge.IsChanneling = true;

            _castElapsed = 0f;
            _castDuration = sort.castTime;
            OnCastStarted?.Invoke(sort.nom, sort.castTime);

            Vector3 startPos = transform.position;

            float tickInterval = sort.castTime / CHANNEL_TICK_COUNT;
            int ticksApplied = 0;
            bool cancelled = false;

            // Synchronisation animation->gameplay : l'IsChanneling->False part 0,5 s avant la
            // fin du canal (CHANNEL_EXIT_LEAD_TIME). On ne raccourcit PAS le
            // canal, on ne rallonge PAS le cooldown — seule la perception visuelle change.
            bool exitAnimTriggered = false;

            while (_castElapsed < _castDuration)
            {
                if (Vector3.Distance(transform.position, startPos) > MOVE_CANCEL_DISTANCE)
                {
                    cancelled = true;
                    break;
                }

                _castElapsed += Time.deltaTime;
                // With a 0.6 s interval and 1.25 s elapsed, due is floor(2.08) = 2. The 0.0001
                // offset lets an elapsed time accumulated as 0.5999… still count as the tick at
                // 0.6. Min caps due at 5, so the tick count never exceeds CHANNEL_TICK_COUNT.
                int due = Mathf.Min(CHANNEL_TICK_COUNT,
                                    Mathf.FloorToInt(_castElapsed / tickInterval + 0.0001f));
                // A long frame can make several ticks due at once; all of them are applied in that
                // frame. The last frame before the loop exits brings due to 5, so a full channel
                // always delivers all ticks.
                while (ticksApplied < due)
                {
                    ApplyChannelTick(sort, cibles);
                    ticksApplied++;
                }

                // Seuil d'anticipation de sortie : les effets de tic ne sont pas affectés.
                if (!exitAnimTriggered && _animatorBridge != null
                    && (_castDuration - _castElapsed) <= CHANNEL_EXIT_LEAD_TIME)
                {
                    _animatorBridge.IsChanneling = false;
                    exitAnimTriggered = true;
                }

                yield return null;
            }

            // The flag is reset here too, which covers interruption and a channel that ended
            // before the early exit fired.
            _castRoutine = null;
            if (_animatorBridge != null)
                _animatorBridge.IsChanneling = false;
            OnCastEnded?.Invoke();

            if (cancelled)
            {
                Debug.Log($"[CombatSpellCaster] Canalisation de '{sort.nom}' interrompue (déplacement) après {ticksApplied}/{CHANNEL_TICK_COUNT} tics — pas de cooldown.");
                yield break;
            }

            _cooldownEndTime[sort.id] = Time.time + sort.cooldown;
        }

        // Chaque tic délivre une copie des effets dont la valeur est divisée par
        // CHANNEL_TICK_COUNT ; les autres champs sont passés aux handlers inchangés.
        private void ApplyChannelTick(SpellSaveData sort, List<GameObject> cibles)
        {
            // Builds new objects instead of changing sort.effets, so the saved spell keeps its
            // full values. An effect value of 50 becomes 10 per tick, and five ticks add back up
            // to 50.
            var tickEffets = new List<SpellEffetData>(sort.effets.Count);
            foreach (var e in sort.effets)
            {
                tickEffets.Add(new SpellEffetData
                {
                    effectType = e.effectType,
                    effectValue = e.effectValue / CHANNEL_TICK_COUNT,
                    tickValue = e.tickValue,
                    duration = e.duration,
                    categorieIndex = e.categorieIndex,
                    sousCategorieIndex = e.sousCategorieIndex,
                    elementIndex = e.elementIndex,
                    alterationTypeIndex = e.alterationTypeIndex,
                    alterationCategorieIndex = e.alterationCategorieIndex,
                    alterationSousCategorieIndex = e.alterationSousCategorieIndex,
                    alterationElementIndex = e.alterationElementIndex
                });
            }

            DeliverEffects(tickEffets, cibles);
        }

        // Oriente le joueur vers la première cible non-soi d'un canal, sans re-suivi : une seule
        // corrective à l'entrée. Sans cible exploitable, l'orientation actuelle est conservée.
        private void FaceTargetIfNeeded(List<GameObject> cibles)
        {
            if (cibles == null || cibles.Count == 0) return;
            var cible = cibles[0];
            if (cible == null || cible == gameObject) return;

            var dir = cible.transform.position - transform.position;
            dir.y = 0f;
            // A target within 0.01 units horizontally gives no usable heading, so the current
            // rotation is kept.
            if (dir.sqrMagnitude < 0.0001f) return;

            transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
        }

        /// <summary>
        /// Applique un sort sur une unité alliée déjà désignée (le clic a déjà eu lieu dans
        /// AllyTargetingController). Rejette une unité morte (pas de résurrection) ou un mana
        /// devenu insuffisant pendant le ciblage (le sort est alors annulé).
        /// </summary>
        private void ApplyAllySpell(SpellSaveData sort, ICombatUnit unit)
        {
            // Seul le propriétaire du joueur lance le sort.
            if (IsSpawned && !IsOwner)
                return;

            if (sort == null || unit == null || CharacterManager.Instance == null)
                return;

            if (IsCasting)
            {
                Debug.Log($"[CombatSpellCaster] '{sort.nom}' ignoré — déjà en train de lancer un sort.");
                return;
            }

            if (unit.IsDead)
            {
                Debug.Log($"[CombatSpellCaster] '{sort.nom}' ne peut pas cibler une unité morte (pas de résurrection).");
                return;
            }

            if (CharacterManager.Instance.Mana < sort.manaCost)
            {
                Debug.Log($"[CombatSpellCaster] Mana devenu insuffisant pour '{sort.nom}' — sort annulé.");
                return;
            }

            CharacterManager.Instance.ModifyMana(-sort.manaCost);

            // The chosen unit is the only target; ResolveCibles is not used on this path.
            var cibles = new List<GameObject> { unit.Transform.gameObject };

            if ((CastType)sort.castType == CastType.Incantation && sort.castTime > 0f)
            {
                _castRoutine = StartCoroutine(IncantationRoutine(sort, cibles));
            }
            else if ((CastType)sort.castType == CastType.Canalisation && sort.castTime > 0f)
            {
                _castRoutine = StartCoroutine(ChannelingRoutine(sort, cibles));
            }
            else
            {
                CombatEvents.RaiseSpellCast(_selfUnit, sort.nom);
                _animatorBridge?.TriggerCastSpell(0f);
                DeliverEffects(sort.effets, cibles);
                _cooldownEndTime[sort.id] = Time.time + sort.cooldown;
            }
        }

        /// <summary>
        /// Looked up lazily and cached. While no ArenaSetup exists, every access searches the scene
        /// again.
        /// </summary>
        private ArenaSetup Arena => _arena != null ? _arena : (_arena = FindObjectOfType<ArenaSetup>());

        // ---------------------------------------------------------------
        // Délivrance des effets : hors réseau, application locale directe.
        // En session, le serveur applique puis relaie aux clients ; un
        // client casteur passe par le RPC serveur.
        // ---------------------------------------------------------------

        private void DeliverEffects(IReadOnlyList<SpellEffetData> effets, List<GameObject> cibles)
        {
            // Unspawned path: handlers run directly on the GameObjects, and no Attack Power bonus
            // is computed here.
            if (!IsSpawned)
            {
                // Mono-joueur historique : handlers appliqués localement, aucun RPC.
                foreach (var effet in effets)
                    foreach (var cible in cibles)
                        if (cible != null) SpellEffectHandlerRegistry.Apply(effet, cible, _selfUnit);
                return;
            }

            var netEffets = new NetSpellEffet[effets.Count];
            for (int i = 0; i < effets.Count; i++)
            {
                int bonus = 0;
                // Only effectType 0 carries a bonus. It is read on the casting peer from the
                // caster's IStatBonusSource and travels with the message. A caster unit without
                // that interface sends 0.
                if (effets[i].effectType == 0
                    && _selfUnit is IStatBonusSource src)
                {
                    bonus = src.GetAttackPower((CategorieEffet)effets[i].categorieIndex);
                }
                netEffets[i] = NetSpellEffet.From(effets[i], bonus);
            }

            // Targets become plain ids that the RPCs can carry.
            EncodeTargets(cibles, out int[] enemyIndices, out ulong[] playerIds);

            if (IsServer)
            {
                // Le serveur applique lui-même + relaie aux clients.
                ApplyEffectsLocally(netEffets, enemyIndices, playerIds);
                // The server runs the ClientRpc too when it is also a client, which is why
                // SpellEffectsClientRpc returns early on the server.
                SpellEffectsClientRpc(netEffets, enemyIndices, playerIds);
            }
            else
            {
                // Le caster envoie ; le serveur applique puis relaie à tous les clients.
                SpellEffectsServerRpc(netEffets, enemyIndices, playerIds);
            }
        }

        private void EncodeTargets(List<GameObject> cibles, out int[] enemyIndices, out ulong[] playerIds)
        {
            var enemies = new List<int>();
            var players = new List<ulong>();
            foreach (var cible in cibles)
            {
                if (cible == null) continue;
                // Enemies are checked first, so an EnemyCube is always sent as its index in
                // ArenaSetup.SpawnedEnemies, even if it has a NetworkObject. Each peer must
                // therefore hold the same list in the same order. Targets that cannot be encoded
                // are dropped.
                var ec = cible.GetComponent<EnemyCube>();
                if (ec != null)
                {
                    int idx = Arena != null ? Arena.SpawnedEnemies.IndexOf(ec) : -1;
                    if (idx >= 0) enemies.Add(idx);
                    else Debug.LogWarning($"[CombatSpellCaster] Ennemi '{cible.name}' absent d'ArenaSetup.SpawnedEnemies — cible non transmissible, ignorée.");
                    continue;
                }
                var no = cible.GetComponent<NetworkObject>();
                if (no != null && no.IsSpawned) players.Add(no.NetworkObjectId);
                else Debug.LogWarning($"[CombatSpellCaster] Cible '{cible.name}' ni ennemi indexé ni NetworkObject spawné — ignorée.");
            }
            enemyIndices = enemies.ToArray();
            playerIds = players.ToArray();
        }

        /// <summary>
        /// A plain ServerRpc in Netcode only accepts calls from the owning client, which matches
        /// the owner guard in TryCast.
        /// </summary>
        [ServerRpc]
        private void SpellEffectsServerRpc(NetSpellEffet[] effets, int[] enemyIndices, ulong[] playerIds)
        {
            // Un seul RPC par sort.
            ApplyEffectsLocally(effets, enemyIndices, playerIds);
            SpellEffectsClientRpc(effets, enemyIndices, playerIds); // relai serveur->clients (pas de ClientRpcParams)
        }

        [ClientRpc]
        private void SpellEffectsClientRpc(NetSpellEffet[] effets, int[] enemyIndices, ulong[] playerIds)
        {
            if (IsServer) return; // le serveur a déjà appliqué : pas de double application
            ApplyEffectsLocally(effets, enemyIndices, playerIds);
        }

        private void ApplyEffectsLocally(NetSpellEffet[] effets, int[] enemyIndices, ulong[] playerIds)
        {
            var cibles = new List<GameObject>();
            var arenaEnemies = Arena != null ? Arena.SpawnedEnemies : null;
            foreach (int idx in enemyIndices)
            {
                // An index that is out of range or points to a destroyed enemy on this peer is
                // skipped, not applied to the wrong unit.
                if (arenaEnemies != null && idx >= 0 && idx < arenaEnemies.Count && arenaEnemies[idx] != null)
                    cibles.Add(arenaEnemies[idx].gameObject);
                else
                    Debug.LogWarning($"[CombatSpellCaster] Index ennemi {idx} introuvable localement (arènes divergentes ? voir Tâche 8).");
            }
            foreach (ulong id in playerIds)
            {
                if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) && no.IsOwner)
                    cibles.Add(no.gameObject);
            }

            // Cubes distants : bonus porté par le message, appliqué via une source relais côté receveur.
            ICombatUnit casterRef = IsOwner
                ? _selfUnit
                : new RemoteCasterSource(_selfUnit);

            foreach (var ne in effets)
            {
                // ToData does not carry bonusPuissance; it is applied separately just below.
                var data = ne.ToData();
                // Hors propriétaire, le bonus Attack Power porté par le message est ajouté à la valeur.
                if (!IsOwner && data.effectType == 0)
                    data.effectValue += ne.bonusPuissance;

                foreach (var cible in cibles)
                    SpellEffectHandlerRegistry.Apply(data, cible, casterRef);
            }

            Debug.Log($"[CombatSpellCaster] Effets réseau appliqués ({(IsServer ? "serveur" : "client")}) : {effets.Length} effet(s) × {cibles.Count} cible(s) locale(s).");
        }

        private List<GameObject> ResolveCibles(SpellSaveData sort)
        {
            var result = new List<GameObject>();
            ICombatUnit unit;

            switch (sort.factionIndex)
            {
                case 0: // Soi — aucun ciblage requis
                    unit = GetComponent<ICombatUnit>();
                    // A caster without an ICombatUnit is still its own target.
                    if (unit == null || !unit.IsDead)
                        result.Add(gameObject);
                    break;
                case 1: // Allié — joueur et épouvantails (un sort allié n'affecte personne d'autre)
                    // AllLivingUnits returns this player and every living EnemyCube. The filter
                    // keeps this player plus any EnemyCube whose Faction is not Ennemi.
                    foreach (var u in AllLivingUnits())
                        if (u.Faction != UnitFaction.Ennemi)
                            result.Add(u.Transform.gameObject);
                    break;
                case 2: // Ennemi — reste bloqué sur l'ennemi actif du TargetSelector (volontaire)
                    result.AddRange(ResolveCibleEnnemie());
                    break;
                case 3: // Tous — joueur + ennemis, ciblage non requis
                    foreach (var u in AllLivingUnits())
                        result.Add(u.Transform.gameObject);
                    break;
                default:
                    Debug.LogWarning($"[CombatSpellCaster] factionIndex inconnu ({sort.factionIndex}) pour '{sort.nom}'.");
                    break;
            }

            return result;
        }

        // Le sort cible l'ennemi actuellement ciblé s'il est vivant ou, à défaut, celui que
        // renvoie TargetSelector.AutoAcquireNearest(). Aucun ennemi : liste vide, le sort
        // sera lancé dans le vide sans effet.
        private List<GameObject> ResolveCibleEnnemie()
        {
            var result = new List<GameObject>();
            if (_selector == null)
            {
                Debug.LogWarning("[CombatSpellCaster] Aucun TargetSelector — pas de cible ennemie disponible pour ce sort.");
                return result;
            }

            // A dead current target is passed over in favour of the nearest one.
            var cible = (_selector.CurrentTarget != null && !_selector.CurrentTarget.IsDead)
                ? _selector.CurrentTarget
                : _selector.AutoAcquireNearest();

            if (cible != null)
                result.Add(cible.gameObject);
            return result;
        }

        /// <summary>
        /// Contains only this caster's unit and EnemyCubes found by FindObjectsOfType, which skips
        /// inactive objects. Other players' cubes are not included.
        /// </summary>
        private List<ICombatUnit> AllLivingUnits()
        {
            var result = new List<ICombatUnit>();

            // GetComponent<ICombatUnit>() ne trouve que le cube lui-même — enfants exclus par design.
            var playerUnit = GetComponent<ICombatUnit>();
            if (playerUnit != null && !playerUnit.IsDead)
                result.Add(playerUnit);

            foreach (var enemy in FindObjectsOfType<EnemyCube>())
            {
                if (!enemy.IsDead)
                    result.Add(enemy);
            }

            return result;
        }

        // Effet de sort sérialisable pour le réseau, avec le bonus Attack Power du casteur.
        private struct NetSpellEffet : INetworkSerializable
        {
            public int effectType;
            public float effectValue;
            public float tickValue;
            public float duration;
            public int categorieIndex;
            public int sousCategorieIndex;
            public int elementIndex;
            public int alterationTypeIndex;
            public int alterationCategorieIndex;
            public int alterationSousCategorieIndex;
            public int alterationElementIndex;
            public int bonusPuissance;

            /// <summary>
            /// The same method both writes and reads, so the field order here is the message
            /// layout. A new field must be added here as well as in From and ToData.
            /// </summary>
            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref effectType);
                serializer.SerializeValue(ref effectValue);
                serializer.SerializeValue(ref tickValue);
                serializer.SerializeValue(ref duration);
                serializer.SerializeValue(ref categorieIndex);
                serializer.SerializeValue(ref sousCategorieIndex);
                serializer.SerializeValue(ref elementIndex);
                serializer.SerializeValue(ref alterationTypeIndex);
                serializer.SerializeValue(ref alterationCategorieIndex);
                serializer.SerializeValue(ref alterationSousCategorieIndex);
                serializer.SerializeValue(ref alterationElementIndex);
                serializer.SerializeValue(ref bonusPuissance);
            }

            public static NetSpellEffet From(SpellEffetData e, int bonus)
            {
                return new NetSpellEffet
                {
                    effectType = e.effectType,
                    effectValue = e.effectValue,
                    tickValue = e.tickValue,
                    duration = e.duration,
                    categorieIndex = e.categorieIndex,
                    sousCategorieIndex = e.sousCategorieIndex,
                    elementIndex = e.elementIndex,
                    alterationTypeIndex = e.alterationTypeIndex,
                    alterationCategorieIndex = e.alterationCategorieIndex,
                    alterationSousCategorieIndex = e.alterationSousCategorieIndex,
                    alterationElementIndex = e.alterationElementIndex,
                    bonusPuissance = bonus
                };
            }

            public SpellEffetData ToData()
            {
                return new SpellEffetData
                {
                    effectType = effectType,
                    effectValue = effectValue,
                    tickValue = tickValue,
                    duration = duration,
                    categorieIndex = categorieIndex,
                    sousCategorieIndex = sousCategorieIndex,
                    elementIndex = elementIndex,
                    alterationTypeIndex = alterationTypeIndex,
                    alterationCategorieIndex = alterationCategorieIndex,
                    alterationSousCategorieIndex = alterationSousCategorieIndex,
                    alterationElementIndex = alterationElementIndex
                };
            }
        }

        // Source de cast relais pour un casteur distant : délègue tout à l'unité réelle.
        private sealed class RemoteCasterSource : ICombatUnit
        {
            private readonly ICombatUnit _unit;

            public RemoteCasterSource(ICombatUnit unit)
            {
                _unit = unit;
            }

            public UnitFaction Faction => _unit.Faction;
            public bool IsDead => _unit.IsDead;
            public Transform Transform => _unit.Transform;
            public string DisplayName => _unit.DisplayName;

            public void ApplyDamage(int amount, ICombatUnit source = null)
            {
                _unit.ApplyDamage(amount, source);
            }

            public void ApplyHealing(int amount, ICombatUnit source = null)
            {
                _unit.ApplyHealing(amount, source);
            }
        }
    }
}
