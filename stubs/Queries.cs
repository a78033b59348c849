// Stand-in for Unity's Entities queries: SystemAPI's queries, query builder and singleton access, the entity query,
// and scheduling an IJobEntity over a query. Jobs run at once, one entity after the other.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Jobs;

namespace Unity.Entities
{
    /// <summary>The entities that have all the given components enabled and none of the excluded ones.</summary>
    public struct EntityQuery
    {
        internal EntityManager m_EntityManager;
        internal Type[] m_All;
        internal Type[] m_None;
    }

    /// <summary>Builds an entity query.</summary>
    public sealed class SystemAPIQueryBuilder
    {
        private readonly EntityManager m_EntityManager;
        private readonly List<Type> m_All = new List<Type>();
        private readonly List<Type> m_None = new List<Type>();

        internal SystemAPIQueryBuilder(EntityManager entityManager) { m_EntityManager = entityManager; }

        public SystemAPIQueryBuilder WithAll<T1>() => With(m_All, typeof(T1));
        public SystemAPIQueryBuilder WithAll<T1, T2>() => With(m_All, typeof(T1), typeof(T2));
        public SystemAPIQueryBuilder WithAll<T1, T2, T3>() => With(m_All, typeof(T1), typeof(T2), typeof(T3));
        /// <summary>
        /// The RW variants only add to the same list as WithAll. In Unity they also request
        /// read-write access to the components.
        /// </summary>
        public SystemAPIQueryBuilder WithAllRW<T1>() => WithAll<T1>();
        public SystemAPIQueryBuilder WithAllRW<T1, T2>() => WithAll<T1, T2>();
        public SystemAPIQueryBuilder WithAllRW<T1, T2, T3>() => WithAll<T1, T2, T3>();
        public SystemAPIQueryBuilder WithNone<T1>() => With(m_None, typeof(T1));
        public EntityQuery Build() => new EntityQuery { m_EntityManager = m_EntityManager, m_All = m_All.ToArray(), m_None = m_None.ToArray() };

        private SystemAPIQueryBuilder With(List<Type> list, params Type[] types)
        {
            list.AddRange(types);
            return this;
        }
    }

    /// <summary>
    /// The result of SystemAPI.Query: each matching entity's components (one, or a tuple), and with the entity after WithEntityAccess.
    /// </summary>
    public sealed class QueryEnumerable<T, TWithEntity> : IEnumerable<T>
    {
        private readonly EntityManager m_EntityManager;
        private readonly Func<Entity, T> m_Get;
        private readonly Func<Entity, TWithEntity> m_GetWithEntity;
        private readonly List<Type> m_All;
        private readonly List<Type> m_None;

        internal QueryEnumerable(EntityManager entityManager, Func<Entity, T> get, Func<Entity, TWithEntity> getWithEntity, List<Type> all, List<Type> none)
        {
            m_EntityManager = entityManager;
            m_Get = get;
            m_GetWithEntity = getWithEntity;
            m_All = all;
            m_None = none;
        }

        public QueryEnumerable<T, TWithEntity> WithAll<T1>() => With(m_All, typeof(T1));
        public QueryEnumerable<T, TWithEntity> WithAll<T1, T2>() => With(m_All, typeof(T1), typeof(T2));
        public QueryEnumerable<T, TWithEntity> WithNone<T1>() => With(m_None, typeof(T1));
        public QueryEnumerable<TWithEntity, TWithEntity> WithEntityAccess() => new QueryEnumerable<TWithEntity, TWithEntity>(m_EntityManager, m_GetWithEntity, m_GetWithEntity, m_All, m_None);

        public IEnumerator<T> GetEnumerator()
        {
            foreach (var entity in m_EntityManager.Matching(m_All, m_None)) {
                yield return m_Get(entity);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private QueryEnumerable<T, TWithEntity> With(List<Type> list, params Type[] types)
        {
            list.AddRange(types);
            return this;
        }
    }

    /// <summary>Access to the world of the system that is being created, updated or destroyed.</summary>
    public static class SystemAPI
    {
        [ThreadStatic] internal static World s_World;

        public static SystemAPIQueryBuilder QueryBuilder() => new SystemAPIQueryBuilder(s_World.EntityManager);

        public static QueryEnumerable<T1, (T1, Entity)> Query<T1>()
        {
            var em = s_World.EntityManager;
            return new QueryEnumerable<T1, (T1, Entity)>(em, e => em.Get<T1>(e), e => (em.Get<T1>(e), e), Keys(typeof(T1)), new List<Type>());
        }

        public static QueryEnumerable<(T1, T2), (T1, T2, Entity)> Query<T1, T2>()
        {
            var em = s_World.EntityManager;
            return new QueryEnumerable<(T1, T2), (T1, T2, Entity)>(em, e => (em.Get<T1>(e), em.Get<T2>(e)),
                e => (em.Get<T1>(e), em.Get<T2>(e), e), Keys(typeof(T1), typeof(T2)), new List<Type>());
        }

        public static QueryEnumerable<(T1, T2, T3), (T1, T2, T3, Entity)> Query<T1, T2, T3>()
        {
            var em = s_World.EntityManager;
            return new QueryEnumerable<(T1, T2, T3), (T1, T2, T3, Entity)>(em, e => (em.Get<T1>(e), em.Get<T2>(e), em.Get<T3>(e)),
                e => (em.Get<T1>(e), em.Get<T2>(e), em.Get<T3>(e), e), Keys(typeof(T1), typeof(T2), typeof(T3)), new List<Type>());
        }

        public static QueryEnumerable<(T1, T2, T3, T4), (T1, T2, T3, T4, Entity)> Query<T1, T2, T3, T4>()
        {
            var em = s_World.EntityManager;
            return new QueryEnumerable<(T1, T2, T3, T4), (T1, T2, T3, T4, Entity)>(em, e => (em.Get<T1>(e), em.Get<T2>(e), em.Get<T3>(e), em.Get<T4>(e)),
                e => (em.Get<T1>(e), em.Get<T2>(e), em.Get<T3>(e), em.Get<T4>(e), e), Keys(typeof(T1), typeof(T2), typeof(T3), typeof(T4)), new List<Type>());
        }

        /// <summary>The component of the one entity that has it.</summary>
        public static T GetSingleton<T>() where T : IComponentData
        {
            var entityManager = s_World.EntityManager;
            return entityManager.Get<T>(entityManager.Matching(new[] { typeof(T) }, Type.EmptyTypes).Single());
        }

        private static List<Type> Keys(params Type[] types) => types.Select(EntityManager.Key).ToList();
    }

    /// <summary>Scheduling of entity jobs.</summary>
    public static class JobEntityExtensions
    {
        /// <summary>
        /// Runs the job's Execute once for each entity of the query (and of the job's WithAll types), binding its buffers, the
        /// entity and the [EntityIndexInQuery] index.
        /// </summary>
        public static JobHandle ScheduleParallel<T>(this T job, EntityQuery query, JobHandle dependsOn) where T : struct, IJobEntity
        {
            var execute = typeof(T).GetMethod("Execute", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var parameters = execute.GetParameters();
            var all = query.m_All.Concat(typeof(T).GetCustomAttributes<WithAllAttribute>().SelectMany(attribute => attribute.Types));
            var entities = query.m_EntityManager.Matching(all, query.m_None);
            object boxedJob = job;
            for (int i = 0; i < entities.Count; ++i) {
                // An Execute that writes a component through a ref parameter changes only this
                // arguments array, and nothing is stored back on the entity. In Unity such writes
                // change the component. Buffers still share their elements.
                var arguments = parameters.Select(parameter =>
                    parameter.ParameterType == typeof(Entity) ? entities[i] :
                    parameter.IsDefined(typeof(EntityIndexInQueryAttribute)) ? i :
                    query.m_EntityManager.Get(entities[i], parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType)).ToArray();
                execute.Invoke(boxedJob, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            }
            // The job has already run on this thread, one entity at a time, so the given handle
            // comes back unchanged. Unity returns a new handle for the scheduled job.
            return dependsOn;
        }
    }
}
