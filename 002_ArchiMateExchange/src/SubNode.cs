/*
 * Represents a service, or a connector in one role, shown beneath a display node. It keeps the
 * source entity so GetService and GetConnector can return it by kind, each giving null for the
 * other kind. Both constructors set the identifiers, name, kind and type code before calling
 * initializeNode.
 */
using System.Security.Claims;
using Newtonsoft.Json;
using BRIVANIX;
using SelroRel;
using SoaScape3D;
using SyraRa;

namespace ArchiMateExchange
{
    public class SubNode : ProtoNode
    {
        // Link to the owner node
        Node m_owningNode;

        // Link to node that is the provider of a service on connector subnode
        public int ProviderId { get; set; }

        // helper variable
        SoaEntity m_serviceOrConnector;

        public string Name { get; set; }
        public SUBNODE_TYPE Kind { get; set; }

        public SubNode(ServiceEntity toDisplay, int id) 
        {
            m_serviceOrConnector = toDisplay;
            m_type = "s";
            Id = id;
            Id2 = m_serviceOrConnector.UniqueId;
            Name = m_serviceOrConnector.Name;
            Kind = SUBNODE_TYPE.SERVICE;
            initializeNode();
        }

        /// <summary>
        /// ProviderId starts as the connector node's Id. The provider role is named after the
        /// connector, other roles by their enum text, and the kind is derived from the role.
        /// </summary>
        public SubNode(ConnectorEntity toDisplay, ApplRole role, ConnectorNode connNode, int id)
        {
            m_serviceOrConnector = toDisplay;
            Id = id;
            Id2 = m_serviceOrConnector.UniqueId;
            ProviderId = connNode.Id;
            Name = (role == ApplRole.RoleProvider) ? toDisplay.Name : role.ToString();
            Kind = DisplayModel.ApplRole2SubnodeType(role);
            m_type = "s";
            initializeNode();
        }

        /// <summary>
        /// Links this subnode to its owner, replaces ProviderId with the owner's Id, and registers
        /// the subnode with the owner.
        /// </summary>
        public void AttachProviderNode(Node provider)
        {
            m_owningNode = provider;
            ProviderId = m_owningNode.Id;
            provider.AddSubnode(this);
        }

        public ServiceEntity GetService()
        {
            return (m_serviceOrConnector is ServiceEntity) ? m_serviceOrConnector as ServiceEntity : null;
        }

        public ConnectorEntity GetConnector()
        {
            return (m_serviceOrConnector is ConnectorEntity) ? m_serviceOrConnector as ConnectorEntity : null;
        }
    }
}
