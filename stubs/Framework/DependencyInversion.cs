// Stand-in for the maker's container registration (Solribex.Framework.Infraestrutura.DependencyInversion
// and Solribex.Infraestrutura.Dependency): a module lists its registrations once, and the terminal
// hands them on to Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;
using Solribex.Infraestrutura.Dependency;

namespace Solribex.Infraestrutura.Dependency
{
    /// <summary>One service: its type and whether the container keeps one instance or makes one per request.</summary>
    public sealed record ContainerRegistration(Type Servico, ServiceLifetime Ciclo)
    {
        public void Registrar(IServiceCollection services) => services.Add(new ServiceDescriptor(Servico, Servico, Ciclo));
    }
}

namespace Solribex.Framework.Infraestrutura.DependencyInversion
{
    public abstract class ImmutableContainerBuilder
    {
        protected ImmutableContainerBuilder(IEnumerable<ContainerRegistration> registrations)
        {
            Registrations = registrations.ToArray();
        }

        public IReadOnlyList<ContainerRegistration> Registrations { get; }

        public void Registrar(IServiceCollection services)
        {
            foreach (var registration in Registrations) registration.Registrar(services);
        }

        protected static ContainerRegistration CreateSingleton<T>() => new(typeof(T), ServiceLifetime.Singleton);

        protected static ContainerRegistration CreateTransient<T>() => new(typeof(T), ServiceLifetime.Transient);
    }
}
