// Stand-in for the placeholder that the .jspre plugins replace.
Module["USER_JSPRE_PLACEHOLDER"] = "USER_JSPRE_PLACEHOLDER";
