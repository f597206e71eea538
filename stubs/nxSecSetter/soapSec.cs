// Stand-in for the nxSecSetter assembly, which is not to be had: it grants code from a URL a
// named permission set on the Machine policy level, in memory only. SavePolicyLevel is never
// called (under Mono it leaves an empty security.config behind).
using System.Collections;
using System.Security;
using System.Security.Policy;

namespace nxSecSetter
{
	public class soapSec
	{
		public soapSec()
		{
		}

		public void SetSecurety(string Name,string Description,string Permission,string Url)
		{
			IEnumerator levels = SecurityManager.PolicyHierarchy();
			while(levels.MoveNext())
			{
				PolicyLevel level = (PolicyLevel)levels.Current;
				if(level.Label != "Machine")
					continue;
				NamedPermissionSet permissions = level.GetNamedPermissionSet(Permission);
				if(permissions == null)
					throw new PolicyException("Unknown permission set: " + Permission);
				UnionCodeGroup group = new UnionCodeGroup(new UrlMembershipCondition(Url),new PolicyStatement(permissions));
				group.Name = Name;
				group.Description = Description;
				CodeGroup root = level.RootCodeGroup;
				root.AddChild(group);
				level.RootCodeGroup = root;
			}
		}
	}
}
